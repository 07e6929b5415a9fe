using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Shared;

namespace Lornelor.Application.Features.Accounting;

// Closing stock is the one figure keyed in by hand; it is posted against the
// inventory and cost of sales accounts.
// ---------------------------------------------------------------

public sealed partial class GetFinancialReportQueryHandler : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
    // The stock report filters the item list itself — not the movements.
    private static IQueryable<Product> FilterItems(IQueryable<Product> items, ReportOptions options)
    {
        // Item group is free text, matched on its own.
        if (!string.IsNullOrWhiteSpace(options.ItemGroup))
        {
            // The "not set" value is checked before any text match. It selects items whose group
            // is null or only whitespace, so it must never be compared as a literal group name.
            if (StockOptions.IsNotSet(options.ItemGroup))
                items = items.Where(p => p.ItemGroup == null || p.ItemGroup.Trim() == "");
            else
            {
                var group = options.ItemGroup.Trim().ToLower();
                // Both sides are trimmed and lowercased, so this is an exact match that ignores
                // case, not a substring search.
                items = items.Where(p => p.ItemGroup != null && p.ItemGroup.Trim().ToLower() == group);
            }
        }
        // Guid.Empty here means "has none" and matches a null foreign key. FilterName shows the
        // same value as "not set".
        if (options.CategoryId is { } category)
            items = category == Guid.Empty ? items.Where(p => p.CategoryId == null) : items.Where(p => p.CategoryId == category);
        if (options.BrandId is { } brand)
            items = brand == Guid.Empty ? items.Where(p => p.BrandId == null) : items.Where(p => p.BrandId == brand);
        if (options.SupplierId is { } supplier)
            items = supplier == Guid.Empty ? items.Where(p => p.DefaultSupplierId == null) : items.Where(p => p.DefaultSupplierId == supplier);
        // Finding items that are not properly set up — FBR scenario, HS code
        // or UOM blank — is a common need. "Not set" is the way to ask for
        // them directly instead of guessing what to type into a box.
        if (!string.IsNullOrWhiteSpace(options.FbrScenario))
        {
            if (StockOptions.IsNotSet(options.FbrScenario))
                items = items.Where(p => p.SaleType == null || p.SaleType.Trim() == "");
            else
            {
                var scenario = options.FbrScenario.Trim().ToLower();
                items = items.Where(p => p.SaleType != null && p.SaleType.Trim().ToLower() == scenario);
            }
        }
        if (!string.IsNullOrWhiteSpace(options.HsCode))
        {
            if (StockOptions.IsNotSet(options.HsCode))
                items = items.Where(p => p.HsCode == null || p.HsCode.Trim() == "");
            else
            {
                var hs = options.HsCode.Trim().ToLower();
                items = items.Where(p => p.HsCode != null && p.HsCode.Trim().ToLower() == hs);
            }
        }
        if (!string.IsNullOrWhiteSpace(options.Uom))
        {
            if (StockOptions.IsNotSet(options.Uom))
                items = items.Where(p => p.UnitOfMeasure == null || p.UnitOfMeasure.Trim() == "");
            else
            {
                var uom = options.Uom.Trim().ToLower();
                items = items.Where(p => p.UnitOfMeasure != null && p.UnitOfMeasure.Trim().ToLower() == uom);
            }
        }
        // Any other StockActive value leaves items unfiltered by active state.
        if (options.Active == StockActive.Active) items = items.Where(p => p.IsActive);
        else if (options.Active == StockActive.Inactive) items = items.Where(p => !p.IsActive);
        if (!string.IsNullOrWhiteSpace(options.Search))
        {
            var q = options.Search.Trim().ToLower();
            // Alias and Barcode are null-guarded, but Name and Code are not. A hit in any of the
            // four fields includes the item.
            items = items.Where(p =>
                p.Name.ToLower().Contains(q)
                || p.Code.ToLower().Contains(q)
                || (p.Alias != null && p.Alias.ToLower().Contains(q))
                || (p.Barcode != null && p.Barcode.ToLower().Contains(q)));
        }
        return items;
    }

    // The filters in force, written out as one line for the report title.
    private async Task<string> FilterTextAsync(
        Dictionary<Guid, string> categories, Dictionary<Guid, string> brands,
        Dictionary<Guid, string> suppliers, CancellationToken ct)
    {
        var o = _options;
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(o.ItemGroup))
            parts.Add("Item group: " + FilterValue(o.ItemGroup));
        if (o.CategoryId is { } category)
            parts.Add("Category: " + FilterName(category, categories));
        if (o.BrandId is { } brand)
            parts.Add("Brand: " + FilterName(brand, brands));
        if (o.WarehouseId is { } warehouse)
        {
            // A warehouse id with no matching row still shows in the line as "?" rather than being
            // dropped.
            var name = await _context.Warehouses.AsNoTracking()
                .Where(x => x.Id == warehouse)
                .Select(x => x.Name)
                .FirstOrDefaultAsync(ct);
            parts.Add("Warehouse: " + (name ?? "?"));
        }
        if (!string.IsNullOrWhiteSpace(o.FbrScenario))
            parts.Add("FBR scenario: " + (StockOptions.IsNotSet(o.FbrScenario) ? "not set" : StockOptions.ScenarioText(o.FbrScenario)));
        if (!string.IsNullOrWhiteSpace(o.HsCode))
            parts.Add("HS code: " + FilterValue(o.HsCode));
        if (!string.IsNullOrWhiteSpace(o.Uom))
            parts.Add("UOM: " + FilterValue(o.Uom));
        if (o.SupplierId is { } supplier)
            parts.Add("Supplier: " + FilterName(supplier, suppliers));
        if (o.Active == StockActive.Active) parts.Add("Active items");
        if (o.Active == StockActive.Inactive) parts.Add("Inactive items");
        // A status with no text adds an empty part, which the RemoveAll below discards.
        parts.Add(o.Status switch
        {
            StockStatus.InStock => "In stock",
            StockStatus.Zero => "Zero stock",
            StockStatus.Negative => "Negative stock",
            StockStatus.AtOrBelowReorder => "At or below reorder level",
            _ => "",
        });
        if (!string.IsNullOrWhiteSpace(o.Search))
            parts.Add("Search: “" + o.Search.Trim() + "”");
        parts.RemoveAll(string.IsNullOrEmpty);
        // The leading separator lets the result be appended straight to a title. For example,
        // brand and active filters give " · Brand: X · Active items", and no filters give "".
        return parts.Count == 0 ? "" : " · " + string.Join(" · ", parts);
    }

    // ---------------------------------------------------------------
    //  Shared pieces
    // ---------------------------------------------------------------

    private static readonly string[] TaxOwed = ["2102001", "2102002", "2102003", "2102004", "2103001"];

    private static readonly string[] TaxRecoverable = ["1106001", "1106002", "1106003", "1106004", "1106005", "1106006"];

    // A positive amount is a debit to the inventory account and a credit to
    // cost of sales; a negative amount the other way round.
    private static void Manual(DateTime date, decimal amount, List<Posting> postings, ChartOfAccount inventory, ChartOfAccount cost)
    {
        // A zero amount adds no postings at all, not a pair of zero lines.
        if (amount == 0) return;

        // Math.Max splits the sign across the two sides. An amount of 500 gives inventory Dr 500 /
        // Cr 0, and -200 gives Dr 0 / Cr 200.
        postings.Add(new Posting(
            Guid.Empty, "", date, JournalEntryType.Journal, "Closing stock entered by hand",
            null, null, null,
            inventory.Id, inventory.Code, inventory.Name,
            Math.Max(amount, 0), Math.Max(-amount, 0),
            "Closing stock entered by hand", null));

        // This is the mirror leg, so the pair always balances. For 500, cost of sales gets Dr 0 /
        // Cr 500.
        postings.Add(new Posting(
            Guid.Empty, "", date, JournalEntryType.Journal, "Closing stock entered by hand",
            null, null, null,
            cost.Id, cost.Code, cost.Name,
            Math.Max(-amount, 0), Math.Max(amount, 0),
            "Closing stock entered by hand", null));
    }

    private static void Row(List<ReportRow> rows, string label, decimal a, decimal b,
        ReportRowStyle style = ReportRowStyle.Normal, int level = 1) =>
        rows.Add(new ReportRow(null, label, level, style, [a, b], null, null, null, null, false, null, null, null, null, null));

    // A ratio, scaled, or blank when there is nothing to divide by.
    internal static decimal? Div(decimal top, decimal bottom, decimal scale = 1) =>
        bottom == 0 ? null : Math.Round(top / bottom * scale, 2);

    internal static decimal? creditGreaterThan(decimal v) => v > 0 ? v : (decimal?)null;

    /// <summary>
    /// A negative balance comes back as its size, so -150 gives 150. Zero and positive values give
    /// null.
    /// </summary>
    internal static decimal? debitGreaterThan(decimal v) => v < 0 ? -v : (decimal?)null;

    internal static decimal? notZero(decimal v) => v == 0 ? (decimal?)null : v;

    // A row's identity: code, label, level and style.
    internal static string Key(ReportRow r) =>
        $"{r.Code}|{r.Label}|{r.Level}|{r.Style}";

    // A single amount to rank by: the last column when there are two sides.
    internal static decimal? Ranking(ReportTable body, ReportRow r)
    {
        // When debit/credit column indexes are given, only the last one is ranked on. An index
        // past the end of Values gives null.
        var drCr = body.DrCrColumns;
        if (drCr?.Count > 0)
            return r.Values.ElementAtOrDefault(drCr[^1]);

        // Without those indexes, a Debit/Credit pair is recognised only from the last two header
        // names.
        if (body.Columns.Count >= 2
            && body.Columns[^2].StartsWith("Debit", StringComparison.OrdinalIgnoreCase)
            && body.Columns[^1].StartsWith("Credit", StringComparison.OrdinalIgnoreCase))
        {
            var dr = r.Values.ElementAtOrDefault(body.Columns.Count - 2);
            var cr = r.Values.ElementAtOrDefault(body.Columns.Count - 1);
            // The net is debit minus credit, with one blank side counted as zero. Dr 100 / Cr 400
            // gives -300, and both blank gives null.
            return dr == null && cr == null ? null : (dr ?? 0) - (cr ?? 0);
        }

        // With no recognised columns, the first value is used, or null when the row has no values.
        return r.Values.FirstOrDefault();
    }

    // The figures that build up cost of sales.
    private sealed record CostFigures(
        decimal Opening, decimal Purchases, decimal OtherStock,
        Dictionary<ChartOfAccount, decimal> Direct, decimal Closing, decimal CostOfSales);

    /// <summary>
    /// Each move is rounded before any summing. With the default to-even rounding, 3 × 1.335 =
    /// 4.005 becomes 4.00.
    /// </summary>
    private static decimal MoveValue(CostedMove m) => Math.Round(m.Quantity * m.UnitCost, 2);

    internal static decimal? NullIfZero(decimal v) => v == 0 ? (decimal?)null : v;

    // An item's name with its unit after it, when it has one.
    internal static string Indent(string name, string unit) =>
        name + (string.IsNullOrWhiteSpace(unit) ? "" : "  (" + unit + ")");

    /// <summary>
    /// This is rounded per movement, the same way as MoveValue, so totals are sums of
    /// already-rounded values.
    /// </summary>
    private static decimal ValueOf(Movement m) => Math.Round(m.Quantity * m.UnitCost, 2);

    // The item's own figure for an extra column; a zero reorder level stays blank.
    private static decimal? NumberOf(StockItem p, StockColumn c) => c switch
    {
        StockColumn.SalePrice => p.SalePrice,
        StockColumn.ReorderLevel => p.ReorderLevel == 0 ? (decimal?)null : p.ReorderLevel,
        _ => (decimal?)null,
    };

    // Names group together regardless of surrounding whitespace and case:
    // " cake ", "Cake" and "CAKE" sit as one group. Blank names share one
    // key that sorts last and show as the given "not set" label.
    internal static (string key, string label) GroupLabel(string? name, string notSet) =>
        string.IsNullOrWhiteSpace(name)
            ? ("\uFFFF", notSet)
            : (name.Trim().ToUpperInvariant(), name.Trim());

    // A rate, but only where there is a quantity to divide by.
    internal static decimal? Safe(decimal qty, decimal value)
    {
        // A zero quantity gives blank rather than a division error. A value of 100 over quantity 3
        // gives 33.33.
        return qty == 0 ? (decimal?)null : Math.Round(value / qty, 2);
    }

    // On a line, a zero value stays blank; elsewhere the value always shows.
    private static decimal? Flow(decimal v, bool line)
    {
        // Only line rows hide zeros. Totals show 0.
        return line && v == 0 ? (decimal?)null : v;
    }

    /// <summary>
    /// Quantities and values add field by field. Moved is true if either side moved.
    /// </summary>
    private static StockFigures Add(StockFigures a, StockFigures b) =>
        new(a.Opening + b.Opening, a.Added + b.Added, a.Sold + b.Sold, a.Other + b.Other, a.Closing + b.Closing,
            a.OpeningValue + b.OpeningValue, a.InValue + b.InValue, a.OutValue + b.OutValue, a.ClosingValue + b.ClosingValue,
            a.Moved || b.Moved);

    internal static string FilterValue(string value) =>
        StockOptions.IsNotSet(value) ? "not set" : value.Trim();

    /// <summary>
    /// Guid.Empty is the "not set" choice. An id missing from the lookup shows as "?".
    /// </summary>
    internal static string FilterName(Guid id, Dictionary<Guid, string> names) =>
        id == Guid.Empty ? "not set" : names.GetValueOrDefault(id, "?");
}
