/*
 * Immutable record holding a bank account's statement date, beginning balance and read-only list
 * of outstanding lines.
 */
namespace Lornelor.Application.Features.Banking;

public record ReconciliationWorksheetDto(
    Guid BankAccountId,
    string? BankAccountCode,
    string? BankAccountName,
    DateTime StatementDate,
    decimal BeginningBalance,
    IReadOnlyList<ReconcilableLineDto> OutstandingLines
);
