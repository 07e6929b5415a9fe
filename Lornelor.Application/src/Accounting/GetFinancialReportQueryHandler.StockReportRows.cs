/*
 * Builds the rows of a stock report. For each stock item, it totals that item's movements into
 * opening, added, sold, other-out and closing quantities, plus matching values. It then drops
 * items that fail the status and hide-zero filters, and emits a row of text columns followed by
 * numeric cells. Options are read once up front and captured by the local functions that the final
 * loop calls for each item.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

public sealed partial class GetFinancialReportQueryHandler
{
    private List<ReportRow> StockReportRows(
        IReadOnlyList<StockItem> items,
        IReadOnlyList<Movement> moves, List<StockColumn> columns, ReportOptions o)
    {
        // When this is true, transfer movements feed the added, other-out, inward and outward
        // figures. Either the include option or an outcome filter containing TransferOnly switches
        // it on.
        var transfersCount = o.Bool(Ro.IncludeTransfers)
            || o.StatusValues(Ro.OutcomeFilter).Contains(FbrOutcomes.TransferOnly);
        // Rendering looks items up here with TryGetValue, so an item whose id is missing or absent
        // from the lookup shows null instead of a name.
        var categories = _lookups.ForOption<Category>(o.Item(Ro.ItemCategory));
        var brands = _lookups.ForOption<Brand>(o.Item(Ro.ItemBrand));
        var suppliers = _lookups.ForOption<Supplier>(o.Item(Ro.Supplier));
        var showQty = o.Bool(Ro.ShowQty);
        var showValue = o.Bool(Ro.ShowValue);
        // After the figure cells, each of these columns adds one more numeric cell per row, filled
        // by NumberOf.
        var numberColumns = columns.Where(IsNumberColumn).ToList();

        StockFigures Figures(IReadOnlyList<Movement> mine)
        {
            var moved = mine.Where(m => !IsOpening(m)).ToList();
            var wire = transfersCount ? moved
                : moved.Where(m => m.Type is not StockTransactionType.TransferIn
                    and not StockTransactionType.TransferOut).ToList();
            // Sold is taken from moved rather than wire, so transfers never change it, and returns
            // net against sales: a sale of -5 and a return of +2 give 3.
            var sold = -moved.Where(m => m.Type is StockTransactionType.Sale
                or StockTransactionType.SaleReturn).Sum(m => m.Quantity);
            // Sale returns are left out here, and sales are left out of out_, because both are
            // already counted in sold.
            var added = wire.Where(m => m.Quantity > 0
                && m.Type is not StockTransactionType.SaleReturn).Sum(m => m.Quantity);
            var out_ = -wire.Where(m => m.Quantity < 0
                && m.Type is not StockTransactionType.Sale).Sum(m => m.Quantity);
            var opening = mine.Where(IsOpening).Sum(m => m.Quantity);
            var openingValue = mine.Where(IsOpening).Sum(ValueOf);
            // Unlike added and out_, the value flows keep sales and returns, so only transfers
            // depend on transfersCount.
            var inward = wire.Where(m => m.Quantity > 0).Sum(ValueOf);
            var outward = -wire.Where(m => m.Quantity < 0).Sum(ValueOf);
            // Closing adds every non-opening move, transfers included, whatever transfersCount
            // says. For example, opening 10, purchase +5, sale -4 and transfer out -3 with
            // transfers off give added 5, sold 4, other 0 and closing 8.
            var closing = opening + moved.Sum(m => m.Quantity);
            var closingValue = openingValue + moved.Sum(ValueOf);
            return new StockFigures(opening, added, sold, out_, closing,
                openingValue, inward, outward, closingValue, moved.Count > 0);
        }
        string? Render(StockItem p, StockColumn c) => c switch
        {
            StockColumn.HsCode => p.HsCode,
            StockColumn.Uom => p.UnitOfMeasure,
            StockColumn.Category => p.CategoryId is { } k
                && categories.TryGetValue(k, out var cat) ? cat : null,
            StockColumn.Brand => p.BrandId is { } b
                && brands.TryGetValue(b, out var brand) ? brand : null,
            StockColumn.ItemGroup => p.ItemGroup,
            StockColumn.FbrScenario => StockOptions.ScenarioText(p.SaleType),
            StockColumn.Barcode => p.Barcode,
            _ => null
        };
        (string Label, string Missing) Key(StockItem p) => o.GroupBy switch
        {
            StockGroupBy.ItemGroup => GroupLabel(p.ItemGroup, "Item group not set"),
            StockGroupBy.Category => GroupLabel(p.CategoryId is { } k
                && categories.TryGetValue(k, out var c) ? c : null, "Category not set"),
            StockGroupBy.Brand => GroupLabel(p.BrandId is { } b
                && brands.TryGetValue(b, out var br) ? br : null, "Brand not set"),
            StockGroupBy.FbrScenario => GroupLabel(StockOptions.ScenarioText(p.SaleType),
                "FBR scenario not set"),
            StockGroupBy.HsCode => GroupLabel(p.HsCode, "HS code not set"),
            StockGroupBy.Uom => GroupLabel(p.UnitOfMeasure, "UOM not set"),
            StockGroupBy.Supplier => GroupLabel(p.DefaultSupplierId is { } k2
                && suppliers.TryGetValue(k2, out var s) ? s : null,
                "Supplier not set"),
            _ => ("", "")
        };
        // The reorder filter only matches items with a positive reorder level. Hide-zero drops
        // only items with no opening, no movement and zero closing, and it is skipped under the
        // Zero filter so those items can still be listed; an item that moved but nets to zero
        // stays.
        bool Kept(StockItem p, StockFigures f) => (o.Status switch
        {
            StockStatus.InStock => f.Closing > 0,
            StockStatus.Zero => f.Closing == 0,
            StockStatus.Negative => f.Closing < 0,
            StockStatus.AtOrBelowReorder => p.ReorderLevel > 0
                && f.Closing <= p.ReorderLevel,
            _ => true
        }) && !(o.HideZero && o.Status != StockStatus.Zero
            && f.Opening == 0 && !f.Moved && f.Closing == 0);
        // With quantities shown, the row gets five quantity cells, then two more if values are
        // also shown: the Safe result on item lines (null otherwise) and the closing value.
        // Without quantities, it gets four value cells whatever showValue is.
        List<decimal?> Cells(StockFigures f, bool line)
        {
            var cells = new List<decimal?>();
            if (showQty) cells.AddRange(new decimal?[] { f.Opening, Flow(f.Added, line),
                Flow(f.Sold, line), Flow(f.Other, line), f.Closing });
            if (showQty && showValue) cells.AddRange(new decimal?[]
                { line ? Safe(f.Closing, f.ClosingValue) : null, f.ClosingValue });
            if (!showQty) cells.AddRange(new decimal?[] { f.OpeningValue, Flow(f.InValue, line),
                Flow(f.OutValue, line), f.ClosingValue });
            return cells;
        }
        List<decimal?> LineCells(StockFigures f) =>
            Cells(f, false).Concat(numberColumns.Select(_ => (decimal?)null)).ToList();

        var rows = new List<ReportRow>();
        foreach (var p in items)
        {
            // Every item scans the whole movement list. An item with no movements gets zero
            // figures and Moved set to false.
            var f = Figures(moves.Where(m => m.ProductId == p.Id).ToList());
            if (!Kept(p, f)) continue;
            // A null name becomes empty. The text list holds one entry per column in order, and
            // the numeric list holds the figure cells followed by one cell per number column.
            rows.Add(ReportRow.WithTexts(p.Name ?? "",
                columns.Select(c => Render(p, c)).ToList(),
                Cells(f, true).Concat(numberColumns.Select(c => NumberOf(p, c))).ToList()));
        }
        return rows;
    }
}
