using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// Shared materialization helpers for the stock-side reports: the per-product
/// held map and the per-(invoice, product) cost-of-sales map. Both run
/// `AsNoTracking` + company-scoped queries.
/// </summary>
internal static class StockReports
{
    /// <summary>
    /// Per-product <c>(held quantity, value)</c> for the company's
    /// non-deleted <see cref="ProductStock"/> rows that still hold quantity.
    /// The value is the sum of quantity × average cost, rounded to two decimals.
    /// </summary>
    public static async Task<Dictionary<Guid, (decimal Quantity, decimal Value)>> HeldAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        var rows = await db.ProductStocks.AsNoTracking()
            .Where(s => s.CompanyId == companyId && !s.IsDeleted && s.Quantity > 0)
            .GroupBy(s => s.ProductId)
            .Select(g => new { ProductId = g.Key, Qty = g.Sum(s => s.Quantity), Val = g.Sum(s => s.Quantity * s.AverageCost) })
            .ToListAsync(ct);
        // Only the summed value is rounded: rows worth 1.004 and 1.004 give 2.01, not 2.00.
        return rows.ToDictionary(x => x.ProductId, x => (x.Qty, Math.Round(x.Val, 2)));
    }

    /// <summary>
    /// Cost-of-sales (negated signed quantity × unit cost) summed per
    /// <c>(invoice, product)</c> over ledger rows that reference a sales invoice.
    /// The caller supplies the invoice-id set to scope by; the ids are queried
    /// in batches of 2000.
    /// </summary>
    public static async Task<Dictionary<(Guid Invoice, Guid ProductId), decimal>> CostOfSalesAsync(
        IApplicationDbContext db, Guid companyId, IReadOnlyCollection<Guid> invoiceIds, CancellationToken ct)
    {
        var costByLine = new Dictionary<(Guid Invoice, Guid ProductId), decimal>();
        // Each batch holds at most 2000 ids, which bounds the id list sent with each query. An
        // empty id set runs no query and returns an empty map.
        foreach (var batch in invoiceIds.Chunk(2000))
        {
            var ids = batch.ToList();
            var rows = await db.StockLedgerEntries.AsNoTracking()
                .Where(e => e.CompanyId == companyId
                    && e.ReferenceType == Lornelor.Domain.Enums.DocumentReferenceType.SalesInvoice
                    && e.ReferenceId != null
                    && ids.Contains(e.ReferenceId.Value))
                .GroupBy(e => new { Invoice = e.ReferenceId!.Value, e.ProductId })
                .Select(g => new { g.Key.Invoice, g.Key.ProductId, Cost = g.Sum(e => -e.Quantity * e.UnitCost) })
                .ToListAsync(ct);
            // Each key is grouped within a single batch, so assignment cannot lose a partial sum.
            // An id repeated across batches yields the same sum again.
            foreach (var r in rows) costByLine[(r.Invoice, r.ProductId)] = r.Cost;
        }
        return costByLine;
    }
}
