/*
 * Request for a bank account's reconciliation worksheet as of a statement date.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Banking;

public record GetReconciliationWorksheetQuery(
    Guid BankAccountId,
    DateTime StatementDate) : IRequest<Result<ReconciliationWorksheetDto>>;
