/*
 * Lists a company's stock batches as display rows. Batches are filtered in the database by tenant,
 * deletion, emptiness, warehouse and expiry window. Product codes and names, warehouse names and
 * average costs are then loaded in separate queries and joined in memory. Free-text search runs on
 * the joined rows, and results sort by soonest expiry, then name, then batch number.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Inventory;

public sealed class GetBatchesQueryHandler : IRequestHandler<GetBatchesQuery, Result<IReadOnlyList<BatchRowDto>>>
{
    private readonly IApplicationDbContext _db;
    private readonly IDateTimeProvider _clock;

    public GetBatchesQueryHandler(IApplicationDbContext db, IDateTimeProvider clock)
        => (_db, _clock) = (db, clock);

    public async Task<Result<IReadOnlyList<BatchRowDto>>> Handle(GetBatchesQuery request, CancellationToken ct)
    {
        // Without a company id, the missing-company failure is returned and no query runs.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<BatchRowDto>>();
        // The local date with no time part is shared by the expiry window and the days-left count,
        // so both use the same day boundary.
        var today = _clock.LocalNow.Date;

        IQueryable<StockBatch> q = _db.StockBatches.AsNoTracking()
            .Where(b => b.CompanyId == companyId && !b.IsDeleted);
        if (!request.IncludeEmpty)
            q = q.Where(b => b.Quantity != 0);
        if (request.WarehouseId is { } w)
            q = q.Where(b => b.WarehouseId == w);
        if (request.ExpiringWithinDays is { } days)
        {
            var until = today.AddDays(days);
            // Once a window is set, batches with no expiry date drop out. Expired batches stay,
            // because there is no lower bound. E.g. days = 7 on the 10th keeps expiries up to
            // midnight starting the 17th.
            q = q.Where(b => b.ExpiryDate != null && b.ExpiryDate <= until);
        }

        var batches = await q.ToListAsync(ct);

        // Join product, warehouse and current cost in memory (names/costs live here).
        var productIds = batches.Select(b => b.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Code, p.Name })
            .ToDictionaryAsync(p => p.Id, ct);
        var warehouses = await _db.Warehouses.AsNoTracking()
            .Where(x => x.CompanyId == companyId)
            .Select(x => new { x.Id, x.Name })
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        var costs = await _db.ProductStocks.AsNoTracking()
            .Where(s => s.CompanyId == companyId && productIds.Contains(s.ProductId) && !s.IsDeleted)
            .Select(s => new { s.ProductId, s.WarehouseId, s.AverageCost })
            .ToListAsync(ct);

        var list = batches.Select(b =>
        {
            // An unknown product leaves p null, so code and name become empty.
            products.TryGetValue(b.ProductId, out var p);
            // Scans all cost rows for each batch; with no match the cost is 0.
            var c = costs.FirstOrDefault(c => c.ProductId == b.ProductId && c.WarehouseId == b.WarehouseId);
            // Expired batches get negative values, e.g. expiry on the 8th with today the 10th
            // gives -2.
            int? daysLeft = b.ExpiryDate is { } ex ? (int)(ex.Date - today).TotalDays : null;
            return new BatchRowDto(
                b.Id, b.ProductId, p?.Code ?? "", p?.Name ?? "",
                b.WarehouseId, warehouses.GetValueOrDefault(b.WarehouseId) ?? "",
                b.BatchNo, b.ExpiryDate, b.Quantity,
                c?.AverageCost ?? 0m, daysLeft);
        });

        // Every space-separated word must appear in the name, code or batch number, ignoring case.
        // A null or empty search keeps all rows.
        var words = (request.Search ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        list = list.Where(r => words.All(w =>
            r.Name.Contains(w, StringComparison.OrdinalIgnoreCase)
            || r.Code.Contains(w, StringComparison.OrdinalIgnoreCase)
            || r.BatchNo.Contains(w, StringComparison.OrdinalIgnoreCase)));

        var result = list
            .OrderBy(r => r.ExpiryDate ?? DateTime.MaxValue)
            .ThenBy(r => r.Name)
            .ThenBy(r => r.BatchNo)
            .ToList();

        return Result.Success<IReadOnlyList<BatchRowDto>>(result);
    }
}
