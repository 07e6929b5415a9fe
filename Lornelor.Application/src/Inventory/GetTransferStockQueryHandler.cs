using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Inventory;

/// <summary>
/// Builds the warehouse-transfer screen's product strip. One stock query (per-warehouse
/// quantity and average cost at the two chosen warehouses) plus one product query, regardless
/// of how many products the company has. Returns the stripped <see cref="TransferStockRow"/>
/// projection: the screen never sees the rest of the product record.
/// </summary>
public sealed class GetTransferStockQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetTransferStockQuery, Result<IReadOnlyList<TransferStockRow>>>
{
    public async Task<Result<IReadOnlyList<TransferStockRow>>> Handle(GetTransferStockQuery request, CancellationToken ct)
    {
        // Without a company in scope, nothing is queried.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<TransferStockRow>>();

        // Only stock rows at one of the two chosen warehouses, so the in-memory lookup
        // below holds at most two rows per product.
        var stockRows = await db.ProductStocks.AsNoTracking()
            .Where(s => s.CompanyId == companyId && !s.IsDeleted
                        && (s.WarehouseId == request.FromWarehouseId || s.WarehouseId == request.ToWarehouseId))
            .Select(s => new { s.ProductId, s.WarehouseId, s.Quantity, s.AverageCost })
            .ToListAsync(ct);

        var products = await db.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.IsActive && !p.IsService)
            .Select(p => new
            {
                p.Id, p.ReorderLevel, p.MinStock, p.UnitOfMeasure, p.SecondUnit, p.SecondUnitFactor,
                p.TracksBatches, p.TracksSerials, p.CostPrice
            })
            .ToListAsync(ct);

        // Throws if two live stock rows share a product and warehouse, so there must be at most
        // one per pair. When both warehouse ids are equal, one row serves both lookups.
        var byKey = stockRows.ToDictionary(s => (s.ProductId, s.WarehouseId));

        // Negative stock still counts as something to show, but a minimum stock level alone does
        // not keep a product.
        var result = products.Select(p =>
        {
            // With no row at a warehouse this stays null, which gives a quantity of 0.
            byKey.TryGetValue((p.Id, request.FromWarehouseId), out var fromStock);
            byKey.TryGetValue((p.Id, request.ToWarehouseId), out var toStock);
            // Unit cost is the source warehouse's average cost when positive; a missing row or an
            // average of 0 falls back to the product's cost price. The destination's cost is never
            // used.
            return new TransferStockRow(
                p.Id,
                fromStock?.Quantity ?? 0m,
                toStock?.Quantity ?? 0m,
                fromStock is { AverageCost: > 0 } ? fromStock.AverageCost : p.CostPrice,
                p.ReorderLevel,
                p.MinStock,
                p.UnitOfMeasure,
                p.SecondUnit,
                p.SecondUnitFactor,
                p.TracksBatches,
                p.TracksSerials);
        })
        // Products with nothing to show are left out of the screen entirely: no stock at
        // either warehouse, no reorder level, no conversion unit and no batch or serial tracking.
        .Where(r => r.FromStock != 0m || r.ToStock != 0m || r.ReorderLevel > 0m || r.SecondUnitFactor > 0m
                    || r.TracksBatches || r.TracksSerials)
        .ToList();

        return Result.Success<IReadOnlyList<TransferStockRow>>(result);
    }
}
