/*
 * Lists stock batches for the current company that have a positive quantity, are not deleted and
 * expire within a requested number of days. Batches are filtered and ordered first. Separate
 * no-tracking queries then load the products, per-warehouse average costs, warehouse names and
 * default supplier names they reference. These are joined in memory into one row per batch.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Distribution;

public sealed class GetNearExpiryQueryHandler
    : IRequestHandler<GetNearExpiryQuery, Result<IReadOnlyList<NearExpiryRowDto>>>
{
    private readonly IApplicationDbContext _db;
    private readonly IDateTimeProvider _clock;

    public GetNearExpiryQueryHandler(IApplicationDbContext db, IDateTimeProvider clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <summary>
    /// When no company id is available, this returns the tenant failure result before any query
    /// runs.
    /// </summary>
    public async Task<Result<IReadOnlyList<NearExpiryRowDto>>> Handle(GetNearExpiryQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<NearExpiryRowDto>>();

        var today = _clock.LocalNow.Date;
        // The window is clamped to 1–3650 days, so a Days of zero or less still looks one day
        // ahead. With Days 30 the cutoff is today plus 30 days, inclusive.
        var until = today.AddDays(Math.Clamp(request.Days, 1, 3650));

        var q = _db.StockBatches
            .AsNoTracking()
            .Where(b => b.CompanyId == companyId
                     && !b.IsDeleted
                     && b.Quantity > 0
                     && b.ExpiryDate != null
                     && b.ExpiryDate <= until);
        // Without this filter, batches already past expiry are included, and their DaysLeft comes
        // out negative.
        if (!request.IncludeExpired)
            q = q.Where(b => b.ExpiryDate >= today);
        if (request.WarehouseId is { } w)
            q = q.Where(b => b.WarehouseId == w);

        // Ordering before Take keeps the 5000 soonest-expiring batches when more match.
        var batches = await q.OrderBy(b => b.ExpiryDate).Take(5000).ToListAsync(ct);
        var productIds = batches.Select(b => b.ProductId).Distinct().ToList();

        var products = await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Code, p.Name, p.CostPrice, p.DefaultSupplierId })
            .ToDictionaryAsync(p => p.Id, ct);

        var costs = await _db.ProductStocks.AsNoTracking()
            .Where(s => s.CompanyId == companyId && productIds.Contains(s.ProductId))
            .Select(s => new { s.ProductId, s.WarehouseId, s.AverageCost })
            .ToListAsync(ct);

        var warehouses = await _db.Warehouses.AsNoTracking()
            .Where(x => x.CompanyId == companyId)
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        var supplierIds = products.Values.Where(p => p.DefaultSupplierId.HasValue)
            .Select(p => p.DefaultSupplierId!.Value).Distinct().ToList();
        var suppliers = await _db.Suppliers.AsNoTracking()
            .Where(s => supplierIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        var rows = batches.Select(b =>
        {
            var p = products.GetValueOrDefault(b.ProductId);
            // The cost row is found by a linear scan for each batch. When no product-stock row
            // matches, unit cost falls back to the product's cost price, then to 0.
            var cost = costs.FirstOrDefault(c => c.ProductId == b.ProductId && c.WarehouseId == b.WarehouseId);
            var unitCost = cost?.AverageCost ?? p?.CostPrice ?? 0m;
            // Missing product or warehouse names become empty strings, and SupplierName stays null
            // when there is no default supplier. ValueCost is quantity times unit cost rounded to
            // two places, for example 12 × 3.456 = 41.472 → 41.47.
            return new NearExpiryRowDto(
                ProductId: b.ProductId,
                Code: p?.Code ?? "",
                Name: p?.Name ?? "",
                WarehouseName: warehouses.GetValueOrDefault(b.WarehouseId) ?? "",
                BatchNo: b.BatchNo,
                ExpiryDate: b.ExpiryDate!.Value,
                Quantity: b.Quantity,
                DaysLeft: (b.ExpiryDate.Value.Date - today).Days,
                ValueCost: Math.Round(b.Quantity * unitCost, 2),
                SupplierName: p?.DefaultSupplierId is { } sid ? suppliers.GetValueOrDefault(sid) : null);
        }).ToList();

        return Result.Success<IReadOnlyList<NearExpiryRowDto>>(rows);
    }
}
