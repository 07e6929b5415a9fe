/*
 * MediatR request keyed by one employee id, answered with a Result wrapping a read-only list of
 * PfLedgerLine.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Payroll;

public sealed record GetProvidentFundLedgerQuery(Guid EmployeeId)
    : IRequest<Result<IReadOnlyList<PfLedgerLine>>>;
