namespace Lornelor.Application.Features.Banking;

using MediatR;
using Lornelor.Application.Common;

/// <summary>
/// Finish a bank reconciliation for a bank account as of a given statement date.
/// <see cref="ClearedLineIds"/> are the book lines that were matched to the statement.
/// </summary>
public record CompleteBankReconciliationCommand(
    Guid BankAccountId,
    DateTime StatementDate,
    decimal StatementEndingBalance,
    IReadOnlyList<Guid> ClearedLineIds) : IRequest<Result<CompleteReconciliationResultDto>>;
