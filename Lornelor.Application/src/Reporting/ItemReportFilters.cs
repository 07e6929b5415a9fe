using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// Shared narrowing for the item-dimension reports, which work over a per-line <see cref="TaxedLine"/>
/// projection. These filters act on the projection rather than on the query builder, so every report
/// applies them identically. A warehouse is looked up only within the caller's company, so an unknown or
/// foreign warehouse yields an empty report, never someone else's stock.
/// </summary>
internal static class ItemReportFilters
{
    /// <summary>
    /// Narrows the lines to those whose document moved stock through the given warehouse. The relation is
    /// document-wide: every line of a document that touched the warehouse is kept.
    /// </summary>
    public static async Task<List<TaxedLine>> InWarehouseAsync(
        IApplicationDbContext db, Guid companyId, List<TaxedLine> lines, Guid? warehouseId,
        CancellationToken ct)
    {
        // No warehouse means no narrowing; the same list is returned unchanged.
        if (warehouseId is null) return lines;

        // One bounded id pull per batch of documents; the query takes only the id column.
        var w = warehouseId.Value;
        var docIds = lines.Select(l => l.DocumentId).Distinct().ToList();

        var keep = new HashSet<Guid>();
        // Batches of 1,000 ids keep each query's IN list bounded; with no lines, no query runs and
        // the result is empty.
        foreach (var batch in docIds.Chunk(1_000))
        {
            var ids = batch;

            keep.UnionWith(await db.StockLedgerEntries.AsNoTracking()
                .Where(s => s.CompanyId == companyId && s.WarehouseId == w && s.ReferenceId != null && ids.Contains(s.ReferenceId.Value))
                .Select(s => s.ReferenceId!.Value).Distinct().ToListAsync(ct));
        }
        // A line survives only if its document has a ledger row for this warehouse in this
        // company.
        return lines.Where(l => keep.Contains(l.DocumentId)).ToList();
    }

    /// <summary>
    /// Narrows the lines to items of the given brand (an empty guid means "products with no brand").
    /// </summary>
    public static async Task<List<TaxedLine>> OfBrandAsync(
        IApplicationDbContext db, Guid companyId, List<TaxedLine> lines, Guid? brandId,
        CancellationToken ct)
    {
        if (brandId is null) return lines;
        var brand = brandId.Value;
        // Loads every matching product id in the company, not just the products that appear on the
        // lines.
        var items = (await db.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId
                && (brand == Guid.Empty ? p.BrandId == null : p.BrandId == brand))
            .Select(p => p.Id).ToListAsync(ct)).ToHashSet();
        return lines.Where(l => items.Contains(l.ProductId)).ToList();
    }
}
