/*
 * Opens a stock count for one warehouse by taking a snapshot of the current company's active,
 * non-service, non-deleted products (optionally one item group), each with its current quantity
 * and a unit cost, and saving that snapshot as JSON on a new StockCount record. The permission,
 * company and warehouse checks run first, and any failure returns a failed Result before products
 * are read.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Inventory;

public sealed class StartStockCountCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device)
    : IRequestHandler<StartStockCountCommand, Result<StockCountDto>>
{
    public async Task<Result<StockCountDto>> Handle(StartStockCountCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(currentUser, "CanAdjustStock", "count stock") is { } denied)
            return Result.Failure<StockCountDto>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<StockCountDto>();
        // The warehouse must belong to the current company and not be deleted.
        if (!await db.Warehouses.AnyAsync(w => w.Id == request.WarehouseId && w.CompanyId == companyId && !w.IsDeleted, ct))
            return Result.Failure<StockCountDto>("Choose the warehouse to count.");

        var query = db.Products.AsNoTracking().Where(p => p.CompanyId == companyId && !p.IsDeleted && p.IsActive && !p.IsService);
        if (!string.IsNullOrWhiteSpace(request.ItemGroup)) query = query.Where(p => p.ItemGroup == request.ItemGroup);

        var products = await query.OrderBy(p => p.Code).Select(p => new { p.Id, p.Code, p.Name, p.UnitOfMeasure, p.CostPrice }).ToListAsync(ct);
        var stock = await db.ProductStocks.AsNoTracking().Where(s => s.CompanyId == companyId && s.WarehouseId == request.WarehouseId && !s.IsDeleted).ToDictionaryAsync(s => s.ProductId, ct);
        // A product with no stock row here gets quantity zero, and the counted quantity starts
        // null. Cost is the stock row's average cost only when above zero, else the product's cost
        // price (average 0, cost price 12.5 gives 12.5).
        var lines = products.Select(p => new StockCountLine(p.Id, p.Code, p.Name, p.UnitOfMeasure,
            stock.TryGetValue(p.Id, out var line) ? line.Quantity : decimal.Zero, null,
            stock.TryGetValue(p.Id, out var s) && s.AverageCost > decimal.Zero ? s.AverageCost : p.CostPrice)).ToList();

        if (lines.Count == 0) return Result.Failure<StockCountDto>("There are no stocked products to count.");

        // Ignoring query filters makes this count include every earlier count of the company, not
        // just this month's, so with 41 earlier counts the suffix is 0042.
        var count = await db.StockCounts.IgnoreQueryFilters().CountAsync(c => c.CompanyId == companyId, ct);
        // The user id is preferred over the username, and the same value is passed to the save as
        // well.
        var user = currentUser.UserId?.ToString() ?? currentUser.Username;
        var entity = new StockCount(companyId, $"SC-{request.CountDate:yyyyMM}-{count + 1:D4}", request.WarehouseId,
            request.CountDate, request.Notes, System.Text.Json.JsonSerializer.Serialize(lines), device.DeviceId, user);
        db.StockCounts.Add(entity);
        await db.SaveChangesAsync(user, ct);

        return Result.Success(await StockCountStore.ToDtoAsync(db, entity, ct));
    }
}
