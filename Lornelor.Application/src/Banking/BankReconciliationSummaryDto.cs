/*
 * Immutable positional record bundling one reconciliation's id, optional account code and name,
 * statement date, balances, status, optional reconciled date and cleared-line count.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Banking;

public record BankReconciliationSummaryDto(
    Guid Id,
    string? BankAccountCode,
    string? BankAccountName,
    DateTime StatementDate,
    decimal BeginningBalance,
    decimal StatementEndingBalance,
    decimal ClearedBalance,
    ReconciliationStatus Status,
    DateTime? ReconciledOn,
    int ClearedLineCount
);
