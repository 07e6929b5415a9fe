/*
 * Immutable positional records carry a mobile dashboard snapshot, with totals, counts and
 * balances, a sales series and two invoice lists.
 */
namespace Lornelor.Shared.Contracts;

public sealed record MobileOverviewResponse(
    string CompanyName,
    string CurrencySymbol,
    DateTime GeneratedAtUtc,
    decimal TodaySales,
    int TodaySalesCount,
    decimal MonthSales,
    int MonthSalesCount,
    decimal YearSales,
    decimal TodayPurchases,
    decimal MonthPurchases,
    decimal Receivables,
    decimal OverdueReceivables,
    int OverdueInvoiceCount,
    int DueTodayCount,
    decimal Payables,
    decimal OverduePayables,
    decimal CashBalance,
    int ProductCount,
    int LowStockCount,
    int OutOfStockCount,
    int CustomerCount,
    IReadOnlyList<MobileChartPoint> SalesLast7Days,
    IReadOnlyList<MobileInvoiceRow> RecentInvoices,
    IReadOnlyList<MobileInvoiceRow> DueInvoices);

/// <summary>
/// One point of a chart series, a display label paired with an amount.
/// </summary>
public sealed record MobileChartPoint(string Label, decimal Amount);

/// <summary>
/// One invoice line, where DueDate is nullable so an invoice without a due date can still be
/// listed.
/// </summary>
public sealed record MobileInvoiceRow(
    string InvoiceNumber,
    string CustomerName,
    decimal Amount,
    decimal BalanceDue,
    DateTime Date,
    DateTime? DueDate,
    string Note);
