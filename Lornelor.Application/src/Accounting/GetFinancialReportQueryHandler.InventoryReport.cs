/*
 * Builds the inventory report in one of two layouts: a per-item summary of opening, in, out and
 * closing stock value, or a review that sets the item's booked stock value beside weighted-average
 * and FIFO valuations of the closing quantity. Stock movements, the company's valuation method and
 * the inventory account balance are each loaded once up to the to-date, and movements are grouped
 * by product. Both layouts then go through the products by name, add one row per item and keep
 * running totals. Each ends with a total row, a book-balance row and a flag that is true when the
 * books and the stock total agree within 1.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

public sealed partial class GetFinancialReportQueryHandler : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
    /// <summary>
    /// Inventory: stock and value per item, checked against the inventory account in the books,
    /// or the closing stock valued by weighted average beside FIFO.
    /// </summary>
    private async Task<Result<ReportTable>> InventoryReportAsync(
        GetFinancialReportQuery request, Guid companyId, DateTime? from, DateTime to, CancellationToken ct)
{
    var products = await FilterItems(_context.Products
        .AsNoTracking()
        .Where(p => p.CompanyId == companyId && !p.IsDeleted && !p.IsService), _options)
        .Select(p => new { p.Id, p.Code, p.Name, p.UnitOfMeasure })
        .ToListAsync(ct);

    // Movements, in positive and out negative, each at the cost it was booked at.
    var moves = await _context.StockLedgerEntries
        .AsNoTracking()
        .Where(e => e.CompanyId == companyId && !e.IsDeleted && e.TransactionDate <= to
                 && (_options.WarehouseId == null || e.WarehouseId == _options.WarehouseId))
        .Select(e => new CostedMove(e.ProductId, e.Quantity, e.UnitCost, e.TransactionDate, e.CreatedOn, e.TransactionType))
        .ToListAsync(ct);

    // If the company row is missing, FirstOrDefaultAsync gives the enum's default value, and any
    // value other than Fifo is described as weighted average cost.
    var method = await _context.Companies.AsNoTracking()
        .Where(c => c.Id == companyId)
        .Select(c => c.InventoryValuationMethod).FirstOrDefaultAsync(ct);
    var methodNotes = method == ValuationMethod.Fifo ? "FIFO (first in, first out)" : "weighted average cost";

    // The balance of the inventory account up to the to-date, so the total below can be
    // checked against what the books say.
    var booked = await _context.JournalEntryLines.AsNoTracking()
        .Join(_context.JournalEntries.AsNoTracking(), l => l.JournalEntryId, e => e.Id,
            (l, e) => new { l, e })
        .Where(x => x.e.CompanyId == companyId && !x.e.IsDeleted && !x.l.IsDeleted && x.e.EntryDate <= to
                 && x.l.AccountCode == "1104001")
        .SumAsync(x => x.l.DebitAmount - x.l.CreditAmount, ct);
    // A lookup returns an empty sequence for a product with no movements, so such items get zero
    // quantities instead of throwing.
    var movementsByProduct = moves.ToLookup(m => m.ProductId);

    var rows = new List<ReportRow>();

    if (request.Kind == FinancialReportKind.InventoryMethodReview)
    {
        decimal totQty = 0, totFifo = 0, totAvg = 0;
        // The per-item totals are added to variables in this order: totQty collects the stock
        // value column, totFifo the weighted average column and totAvg the FIFO column.
        foreach (var p in products.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Ordering by date and then by creation time puts the layers in arrival order, which
            // the reverse walk below relies on to find the newest ones.
            var item = movementsByProduct[p.Id]
                .OrderBy(m => m.Date).ThenBy(m => m.CreatedOn)
                .ToList();
            var qty = item.Sum(m => m.Quantity);
            // This hides only items whose closing quantity is zero; an item with stock but no
            // value is still shown.
            if (qty == 0 && _options.HideZero) continue;

            var avg = item.Sum(MoveValue);
            var layers = item.Where(m => m.Quantity > 0).ToList();
            var layerQty = layers.Sum(m => m.Quantity);
            // The closing quantity is priced at the average cost of all inflows. For example,
            // inflows of 20 units with values summing to 110 and 12 on hand give 12 × 110 / 20 =
            // 66. With no inflows at all, the booked value is used instead.
            var fifo = layerQty > 0
                ? Math.Round(qty * layers.Sum(MoveValue) / layerQty, 2)
                : avg;

            // The rest of what is on hand, at the cost of the newest layers.
            var remaining = Math.Max(0m, qty);
            var fifoTarget = 0m;
            // Newest layers are taken first until the closing quantity is covered. For example,
            // with layers 10 @ 5 then 10 @ 6 and 12 on hand, it takes 10 × 6 = 60 and then 2 × 5 =
            // 10, for 70.
            foreach (var m in layers.AsEnumerable().Reverse())
            {
                if (remaining <= 0) break;
                var take = Math.Min(remaining, m.Quantity);
                fifoTarget += Math.Round(take * m.UnitCost, 2);
                remaining -= take;
            }
            // With a negative quantity, remaining starts at 0, so the loop adds nothing and the
            // booked value stands in.
            if (qty < 0) fifoTarget = avg; // sold more than has ever come in; no layers

            rows.Add(new ReportRow(p.Code, Indent(p.Name, p.UnitOfMeasure), 0, ReportRowStyle.Item,
                new[] { qty, avg, fifo, fifoTarget, NullIfZero(fifoTarget - fifo) },
                ProductId: p.Id));
            totQty += avg;
            totFifo += fifo;
            totAvg += fifoTarget;
        }
        rows.Add(new ReportRow(null, "Total", 0, ReportRowStyle.GrandTotal,
            new decimal?[] { null, totQty, totFifo, totAvg, totAvg - totFifo }));
        // The books are compared with the total of the stock value column, not with either
        // method's column.
        rows.Add(new ReportRow("1104001", "Inventory account in the books", 0, ReportRowStyle.Source,
            new decimal?[] { null, booked, null, null, null }));

        return Result.Success(new ReportTable(
            FinancialReportKind.InventoryMethodReview,
            "Inventory valuation — methods compared",
            Between(null, to),
            new[] { "Closing qty", "Stock value", "Weighted avg", "FIFO", "FIFO − avg" },
            rows,
            $"LORNELOR values stock by {methodNotes} now. Stock value: each movement at the cost it was booked at. Weighted avg: the closing quantity at the average cost of everything that came in. FIFO: at the cost of the latest that came in. This is for review: the books change only from the day the method is changed.",
            Math.Abs(booked - totQty) < 1m));
    }

    // Summary layout: every movement is split into opening (before from) or in range. Since all
    // loaded movements are at or before the to-date, closing equals the value of all of them.
    decimal tOpen = 0, tIn = 0, tOut = 0, tClose = 0;
    foreach (var p in products.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
    {
        var item = movementsByProduct[p.Id].ToList();
        // When from is null, the lifted comparison with null is false, so opening is 0 and every
        // movement counts as in range.
        var opening = item.Where(m => m.Date < from).Sum(MoveValue);
        var inRange = item.Where(m => (from == null || m.Date >= from) && m.Date <= to).ToList();
        var inward = inRange.Where(m => m.Quantity > 0).Sum(MoveValue);
        // Outflows carry negative values, so the sum is negated to show out as a positive amount.
        var outward = -inRange.Where(m => m.Quantity < 0).Sum(MoveValue);
        // Covers every movement up to the to-date, so this is the closing quantity, not the
        // movement in range.
        var unit = item.Sum(m => m.Quantity);
        var closing = opening + inward - outward;
        if (_options.HideZero && opening == 0 && inRange.Count == 0 && unit == 0) continue;
        rows.Add(new ReportRow(p.Code, Indent(p.Name, p.UnitOfMeasure), 0, ReportRowStyle.Item,
            new decimal?[] { opening, NullIfZero(inward), NullIfZero(outward), unit, unit == 0 ? null : Math.Round(closing / unit, 2), closing },
            ProductId: p.Id));
        tOpen += opening;
        tIn += inward;
        tOut += outward;
        tClose += closing;
    }
    rows.Add(new ReportRow(null, "Total stock value", 0, ReportRowStyle.GrandTotal,
        new decimal?[] { tOpen, tIn, tOut, null, null, tClose }));
    // When the stock is filtered, the book balance covers more than the rows shown, so the book
    // rows are left out and the report is marked as agreeing.
    if (!_options.FiltersStock)
        rows.Add(new ReportRow("1104001", "Inventory account in the books", 0, ReportRowStyle.Source,
            new decimal?[] { null, null, null, null, null, booked }));
    // The difference row appears only when books and stock differ by at least 1, which is the same
    // threshold used for the agreement flag.
    if (!_options.FiltersStock && Math.Abs(booked - tClose) >= 1m)
        rows.Add(new ReportRow(null, "Difference (books − stock)", 0, ReportRowStyle.Source,
            new decimal?[] { null, null, null, null, null, booked - tClose }));

    return Result.Success(new ReportTable(
        FinancialReportKind.InventorySummary,
        "Inventory — stock and value",
        Between(from, to),
        new[] { "Opening value", "In (value)", "Out at cost", "Closing qty", "Rate", "Closing value" },
        rows,
        $"Valuation method: {methodNotes}. In: purchases, returns from customers, adjustments up. Out: sales at cost, returns to suppliers, adjustments down. Every movement at the cost it was booked at. Click an item for its stock ledger; 'Compare methods' shows FIFO beside weighted average.",
        _options.FiltersStock || Math.Abs(booked - tClose) < 1m));
    }
}
