/*
 * Builds the stock reports for one company from its non-deleted, non-service products, its
 * warehouse names and its stock ledger entries dated up to the period end. The entries are
 * narrowed to one product for a ledger and to one warehouse when the shared _options field names
 * one. A stock ledger turns one item's movements into a running-balance table. Every other kind
 * passes the items and movements to StockSummaryAsync.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Inventory;

namespace Lornelor.Application.Features.Accounting;

public sealed partial class GetFinancialReportQueryHandler
{
    private async Task<Result<ReportTable>> StockReportAsync(Guid companyId, GetFinancialReportQuery request, DateTime from, DateTime to, CancellationToken ct)
    {
        var products = _context.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && !p.IsService);
        if (request.Kind == FinancialReportKind.StockSummary)
            products = FilterItems(products, _options);
        var items = await products
            .Select(p => new StockItem(p.Id, p.Code, p.Name, p.UnitOfMeasure, p.ItemGroup, p.CategoryId, p.BrandId, p.SaleType, p.HsCode, p.DefaultSupplierId, p.Barcode, p.SalePrice, p.ReorderLevel))
            .ToListAsync(ct);
        // A ledger needs its product among the loaded items, so an unknown, deleted or service
        // product ends the report with a failure before any entries are read.
        if (request.Kind == FinancialReportKind.StockLedger && items.All(i => i.Id != request.ProductId))
            return Result.Failure<ReportTable>("Choose an item.");
        var warehouseNames = await _context.Warehouses.AsNoTracking()
            .Where(w => w.CompanyId == companyId && !w.IsDeleted)
            .ToDictionaryAsync(w => w.Id, w => w.Name, ct);
        var query = _context.StockLedgerEntries.AsNoTracking()
            .Where(e => e.CompanyId == companyId && !e.IsDeleted && e.TransactionDate <= to);
        if (request.Kind == FinancialReportKind.StockLedger)
            query = query.Where(e => e.ProductId == request.ProductId);
        if (_options.WarehouseId is { } onlyWarehouse)
            query = query.Where(e => e.WarehouseId == onlyWarehouse);
        // Entries before from are kept on purpose so the opening balance can be summed, and a
        // warehouse missing from the dictionary shows as an empty name.
        var entries = (await query.Select(e => new { e.ProductId, e.WarehouseId, e.TransactionType, e.Quantity, e.TransactionDate, e.CreatedOn, e.ReferenceType, e.ReferenceId, e.ReferenceNumber, e.Notes, e.UnitCost }).ToListAsync(ct))
            .Where(e => e.TransactionDate <= to)
            .Select(e => new Movement(e.ProductId, e.TransactionDate, e.CreatedOn, e.ReferenceType, e.ReferenceId, e.ReferenceNumber ?? "", e.Quantity, e.TransactionType, e.WarehouseId, warehouseNames.GetValueOrDefault(e.WarehouseId) ?? "", e.Notes, e.UnitCost))
            .ToList();

        if (request.Kind == FinancialReportKind.StockLedger)
        {
            var item = items.First(i => i.Id == request.ProductId);
            // The warehouse tag is added to descriptions only when the movements span more than
            // one warehouse name.
            var warehouseCount = entries.Select(m => m.Warehouse).Distinct().Count();
            // The opening balance is the signed sum of quantities before from, so +10 and -3 give
            // 7.
            var balance = entries.Where(m => m.Date < from).Sum(m => m.Quantity);
            var rows = new List<ReportRow>
            {
                new ReportRow(null, "Opening stock", 0, ReportRowStyle.Subtotal, [null, null, balance]),
            };
            // CreatedOn orders movements that share a date, so the running balance follows entry
            // order.
            var inPeriod = entries
                .Where(m => m.Date >= from)
                .OrderBy(m => m.Date)
                .ThenBy(m => m.CreatedOn)
                .ToList();
            foreach (var m in inPeriod)
            {
                balance += m.Quantity;
                var description = StockTransactionTypeNames.Display(m.Type)
                    + (string.IsNullOrWhiteSpace(m.Notes) ? "" : " · " + m.Notes)
                    + (warehouseCount > 1 ? "  [" + m.Warehouse + "]" : "");
                // A movement gets a drill-down source only when it carries a reference id.
                var source = m.RefId is { } refId
                    ? new ReportSource(Guid.Empty, m.RefNumber ?? "", m.RefType, refId, m.RefNumber)
                    : null;
                // A positive quantity fills In, and a negative one shows as a positive Out, so -4
                // appears as Out 4.
                rows.Add(new ReportRow($"{m.Date:dd/MM/yy}  {m.RefNumber}", description, 0, ReportRowStyle.Normal,
                    [m.Quantity > 0 ? m.Quantity : null, m.Quantity < 0 ? -m.Quantity : null, balance],
                    null, source));
            }
            // In and Out totals cover only the period, so an opening of 7 with +5 in and 2 out
            // closes at 10.
            rows.Add(new ReportRow(null, "Closing stock", 0, ReportRowStyle.Total,
                [inPeriod.Where(m => m.Quantity > 0).Sum(m => m.Quantity), -inPeriod.Where(m => m.Quantity < 0).Sum(m => m.Quantity), balance]));
            var unit = string.IsNullOrWhiteSpace(item.UnitOfMeasure) ? "" : " (" + item.UnitOfMeasure + ")";
            return Result.Success<ReportTable>(new ReportTable(FinancialReportKind.StockLedger, "Stock Ledger — " + item.Name + unit, Between(from, to),
                ["In", "Out", "Balance"], rows,
                "Every movement of this item: purchases, sales, returns, adjustments and transfers.", true));
        }

        // Every kind other than StockLedger ends here, reusing the loaded items and movements.
        return Result.Success<ReportTable>(await StockSummaryAsync(companyId, items, entries, from, to, ct));
    }
}
