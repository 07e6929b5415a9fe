/*
 * Enumerations for financial reports: which report to produce, and options that some reports use.
 */
namespace Lornelor.Application.Features.Accounting;

public enum FinancialReportKind
{
    TrialBalance,
    ProfitAndLoss,
    BalanceSheet,
    CashFlow,
    AccountSummary,
    DayBook,
    CashBook,
    BankBook,
    Ledger,
    Entry,
    TaxSummary,
    PartyStatement,
    GroupSummary,
    StockSummary,
    StockLedger,
    InventorySummary,
    InventoryMethodReview,
    EquityStatement,
    Ratios,
    FundsFlow,
    PriceList,
    StatementBalanceSheet,
    StatementProfitAndLoss,
    CostOfSalesStatement,
    FixedAssetSchedule,
}

/// <summary>
/// Source of the closing-stock figure: Books or GpRatio.
/// </summary>
public enum ClosingStockBasis
{
    Books,
    GpRatio,
}

/// <summary>
/// Side on which a party's balance falls.
/// </summary>
public enum PartyBalanceSide
{
    Debit,
    Credit,
}

/// <summary>
/// Kind of line in a statement layout: heading, account rows, a sum, or a blank spacer.
/// </summary>
public enum StatementLineType
{
    Heading,
    Accounts,
    Sum,
    Blank,
}
