using System;
using System.Collections.Generic;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// The section-6 report options. The stock filters and the stock register shape are set
/// through initializers, not the constructor.
/// </summary>
public record ReportOptions(
    TrialBalanceMode TrialBalanceMode = TrialBalanceMode.Closing,
    int? MaxLevel = null,
    bool HideZero = true,
    CompareMode Compare = CompareMode.None,
    Guid? CostCentreId = null,
    DateTime? CompareFrom = null,
    DateTime? CompareTo = null,
    bool PercentOfTotal = false,
    bool PeriodTotal = false,
    bool CashBasis = false,
    bool WithBalanceOnly = false,
    bool HideCancelled = false)
{
    // ---- stock-report filters ----
    public string? ItemGroup { get; init; }
    public Guid? CategoryId { get; init; }
    public Guid? BrandId { get; init; }
    public Guid? WarehouseId { get; init; }
    public string? FbrScenario { get; init; }
    public string? HsCode { get; init; }
    public string? Uom { get; init; }
    public Guid? SupplierId { get; init; }
    /// <summary>
    /// An unset value is the enum's zero value, and FiltersStock counts it as a filter unless that
    /// value is Any.
    /// </summary>
    public StockActive Active { get; init; }
    public StockStatus Status { get; init; }
    /// <summary>
    /// FiltersStock treats a blank or whitespace-only string the same as null, so it adds no
    /// filter.
    /// </summary>
    public string? Search { get; init; }

    // ---- stock register shape ----
    public StockShow StockShow { get; init; }
    /// <summary>
    /// These are shape settings, not filters, so GroupBy and StockColumns never make FiltersStock
    /// true.
    /// </summary>
    public StockGroupBy GroupBy { get; init; }
    public IReadOnlyList<StockColumn>? StockColumns { get; init; }

    /// <summary>Whether transfers between warehouses count as stock in and out.</summary>
    public bool IncludeTransfers { get; init; }

    /// <summary>The FBR outcomes the stock report is narrowed to (see <see cref="FbrOutcomes"/>).</summary>
    public IReadOnlyList<string>? Outcomes { get; init; }

    /// <summary>A switch of the stock report, by its key.</summary>
    public bool Bool(Ro key) => key switch
    {
        Ro.IncludeTransfers => IncludeTransfers,
        Ro.ShowQty => StockShow != StockShow.Value,
        Ro.ShowValue => StockShow != StockShow.Quantity,
        _ => false,
    };

    /// <summary>The item chosen for a stock filter, by its key.</summary>
    public Guid? Item(Ro key) => key switch
    {
        Ro.ItemCategory => CategoryId,
        Ro.ItemBrand => BrandId,
        Ro.Supplier => SupplierId,
        _ => null,
    };

    /// <summary>The values chosen for a list filter, by its key.</summary>
    public IReadOnlyList<string> StatusValues(Ro key) => key switch
    {
        Ro.OutcomeFilter => Outcomes ?? [],
        _ => [],
    };

    /// <summary>
    /// True when any stock filter, the supplier included, narrows the report.
    /// </summary>
    public bool FiltersStock =>
        !string.IsNullOrWhiteSpace(ItemGroup) || CategoryId is not null || BrandId is not null ||
        WarehouseId is not null || !string.IsNullOrWhiteSpace(FbrScenario) ||
        !string.IsNullOrWhiteSpace(HsCode) || !string.IsNullOrWhiteSpace(Uom) ||
        SupplierId is not null ||
        Active != StockActive.All || Status != StockStatus.Any ||
        !string.IsNullOrWhiteSpace(Search);
}

/// <summary>The keys of the stock report's switches and filters.</summary>
public enum Ro
{
    IncludeTransfers,
    OutcomeFilter,
    ItemCategory,
    ItemBrand,
    Supplier,
    ShowQty,
    ShowValue,
}

/// <summary>The FBR outcomes a stock report can be narrowed to.</summary>
public static class FbrOutcomes
{
    /// <summary>Stock that only moved between warehouses: transfers then count as in and out.</summary>
    public const string TransferOnly = "TransferOnly";
}

/// <summary>
/// Which report kinds support a comparison, and which compare modes form a pair.
/// </summary>
public static class CompareModes
{
    /// <summary>
    /// Any kind not listed returns false, including one added to the enum later.
    /// </summary>
    public static bool Supports(FinancialReportKind kind) => kind is
        FinancialReportKind.TrialBalance
        or FinancialReportKind.ProfitAndLoss or FinancialReportKind.BalanceSheet
        or FinancialReportKind.CashFlow or FinancialReportKind.AccountSummary
        or FinancialReportKind.TaxSummary or FinancialReportKind.GroupSummary;

    /// <summary>
    /// None and every mode not listed here return false.
    /// </summary>
    public static bool IsPair(CompareMode mode) => mode is
        CompareMode.LastYear or CompareMode.QoQ or CompareMode.YoY or CompareMode.Custom;
}
