using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Inventory;

/// <summary>
/// Per-tenant stock-layer (FIFO/lote) bookkeeping — the one place where the
/// costing layers are kept. Receipts open layers in a strictly increasing
/// sequence; deliveries consume the oldest layers first and return the exact
/// cost of what was consumed.
/// </summary>
public static class StockLayers
{
    private static async Task<List<StockCostLayer>> LayersAsync(
        IApplicationDbContext db, Guid companyId, Guid productId, Guid warehouseId, CancellationToken ct)
    {
        // Load the matching rows into the context, then query the local view:
        // layers added earlier in this same request are visible to a later
        // consumption even before they are saved.
        await db.StockCostLayers.Where(l =>
            l.CompanyId == companyId && l.ProductId == productId
            && l.WarehouseId == warehouseId && l.Quantity > 0m && !l.IsDeleted).LoadAsync(ct);
        // Local holds every tracked layer, so the same filter is applied again. Reading Local is
        // what lets layers added but not yet saved take part.
        return db.StockCostLayers.Local
            .Where(l => l.CompanyId == companyId && l.ProductId == productId
                && l.WarehouseId == warehouseId && l.Quantity > 0m && !l.IsDeleted)
            .OrderBy(l => l.Sequence).ToList();
    }

    /// <summary>Receipt / positive adjustment / production: open a new layer.</summary>
    public static async Task AddAsync(
        IApplicationDbContext db, Guid companyId, Guid productId, Guid warehouseId,
        decimal quantity, decimal unitCost, string deviceId, string userId, CancellationToken ct)
    {
        // A zero or negative quantity opens no layer.
        if (quantity <= 0m) return;
        var layers = await LayersAsync(db, companyId, productId, warehouseId, ct);
        // Ticks guarantee the oldest-first order even within one batch.
        var sequence = Math.Max(DateTime.UtcNow.Ticks,
            (layers.Count == 0 ? 0L : layers.Max(l => l.Sequence)) + 1);
        // A negative unit cost is stored as zero.
        db.StockCostLayers.Add(new StockCostLayer(companyId, productId, warehouseId,
            sequence, quantity, Math.Max(0m, unitCost), deviceId, userId));
    }

    /// <summary>
    /// Delivery / consuming adjustment: consume oldest layers first and return
    /// the cost of goods consumed. When no layers cover the quantity — stock
    /// carried in before layers existed — the shortfall is valued at the
    /// given fallback unit cost.
    /// </summary>
    public static async Task<decimal> ConsumeAsync(
        IApplicationDbContext db, Guid companyId, Guid productId, Guid warehouseId,
        decimal quantity, decimal fallbackUnitCost, string userId, CancellationToken ct)
    {
        // A zero or negative quantity touches no layer and costs nothing.
        if (quantity <= 0m) return 0m;
        var left = quantity;
        var cost = 0m;
        foreach (var layer in await LayersAsync(db, companyId, productId, warehouseId, ct))
        {
            if (left <= 0m) break;
            // Only the amount the layer actually gave up is costed and subtracted, so a short
            // layer leaves the rest for the next one.
            var taken = layer.Take(left, userId);
            cost += taken * layer.UnitCost;
            left -= taken;
        }
        // Whatever the layers could not cover is costed at the fallback unit cost. With 10
        // requested, 6 found in layers and a fallback of 2.5, the remaining 4 add 10.
        if (left > 0m) cost += left * fallbackUnitCost;
        // Cost is rounded to four decimals. For example, 3 × 1.23456 = 3.70368 becomes 3.7037.
        return Math.Round(cost, 4);
    }

    /// <summary>
    /// Rebuild for companies that already had stock before layers existed
    /// (backups, pre-layer imports): drop the company's existing layers and
    /// convert every positive balance's weighted-average cost into one synthetic
    /// layer covering the balance exactly — so such a company's first sale is
    /// valued at the historical average instead of zero.
    /// </summary>
    public static async Task RebuildAsync(
        IApplicationDbContext db, Guid companyId, string deviceId, string userId, CancellationToken ct)
    {
        // Wipe existing layers FIRST, so a re-run never stacks a second layer
        // on top of a balance that already has one.
        var stale = await db.StockCostLayers
            .Where(l => l.CompanyId == companyId).ToListAsync(ct);
        // Soft-deleted layers match this filter too, so they are removed as well.
        db.StockCostLayers.RemoveRange(stale);

        var positive = await db.ProductStocks.AsNoTracking()
            .Where(s => s.CompanyId == companyId && !s.IsDeleted && s.Quantity > 0m)
            .ToListAsync(ct);
        var sequence = DateTime.UtcNow.Ticks;
        foreach (var stock in positive)
            db.StockCostLayers.Add(new StockCostLayer(companyId, stock.ProductId, stock.WarehouseId,
                sequence++, stock.Quantity, stock.AverageCost, deviceId, userId));
    }
}

/// <summary>
/// The active company's stock-valuation method, for the movement UI: with FIFO
/// the quoted movement cost is approximate (the real sale cost comes from the
/// delivery's documents), so the FE shows a hint instead of a false exact cost.
/// </summary>
public sealed record StockValuationDto(Domain.Enums.ValuationMethod Method, bool HasStock);

public sealed record GetStockValuationQuery : MediatR.IRequest<Common.Result<StockValuationDto>>;
