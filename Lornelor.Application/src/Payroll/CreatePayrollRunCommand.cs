using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Asks for a new payroll run for the given month.
/// </summary>
public sealed record CreatePayrollRunCommand(DateTime Month) : IRequest<Result<Guid>>;
