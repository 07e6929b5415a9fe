using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// One labelled monetary line on a financial statement.
/// </summary>
public record FinancialReportLineDto(string Label, decimal Amount);

/// <summary>
/// A single account's debit and credit totals for the trial balance.
/// </summary>
public record TrialBalanceLineDto(
    string AccountCode,
    string AccountName,
    AccountType Type,
    decimal Debit,
    decimal Credit);

/// <summary>
/// One posted line in the general ledger report.
/// </summary>
public record LedgerLineDto(
    DateTime Date,
    string EntryNumber,
    string AccountCode,
    string AccountName,
    decimal Debit,
    decimal Credit,
    string? Description);
