using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Inventory;

/// <summary>
/// Sale-return cost lookup.
/// </summary>
public static class ReturnCost
{
    /// <summary>
    /// The cost booked on the return. Under FIFO the sale's own outflow
    /// carries the cost its lot was taken at; under weighted average there
    /// is no lot, so the caller's sale-time snapshot stands.
    /// </summary>
    public static async Task<decimal> UnitCostAsync(
        IApplicationDbContext db, Guid companyId, Guid saleId, Guid productId,
        decimal fallback, CancellationToken ct)
    {
        var method = await db.Companies
            .AsNoTracking()
            .Where(c => c.Id == companyId)
            .Select(c => c.InventoryValuationMethod)
            .FirstOrDefaultAsync(ct);

        // Every method except FIFO, including whatever a missing company row reads back as, keeps
        // the caller's sale-time snapshot.
        if (method != ValuationMethod.Fifo) { return fallback; }

        // Only outflows (negative quantity) of this product on this sale count. With several, an
        // unordered first row is taken.
        var cost = await db.StockLedgerEntries
            .AsNoTracking()
            .Where(e => e.CompanyId == companyId
                     && e.ReferenceId == saleId
                     && e.ProductId == productId
                     && e.Quantity < 0)
            .Select(e => (decimal?)e.UnitCost)
            .FirstOrDefaultAsync(ct);

        // A null cost, whether no outflow row matched or none was recorded, falls back.
        return cost ?? fallback;
    }
}
