using Lornelor.Application.Common;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Inventory;

public sealed partial class GetCurrentStockQueryHandler
{
    /// <summary>
    /// The active company's stock on hand, one row per product and warehouse, with the average
    /// cost it carries there. Deleted items and warehouses are left out.
    /// </summary>
    public async Task<Result<IReadOnlyList<CurrentStockDto>>> Handle(GetCurrentStockQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<CurrentStockDto>>();

        var stocks = _context.ProductStocks.AsNoTracking()
            .Where(s => s.CompanyId == companyId && !s.IsDeleted);
        if (request.WarehouseId is { } only)
            stocks = stocks.Where(s => s.WarehouseId == only);

        var rows = await (
                from s in stocks
                join p in _context.Products.AsNoTracking() on s.ProductId equals p.Id
                join w in _context.Warehouses.AsNoTracking() on s.WarehouseId equals w.Id
                where !p.IsDeleted && !w.IsDeleted && p.CompanyId == companyId
                select new CurrentStockDto(s.ProductId, p.Code, p.Name, w.Name, s.Quantity, s.AverageCost))
            .ToListAsync(ct);

        return Result.Success<IReadOnlyList<CurrentStockDto>>(
            rows.OrderBy(r => r.ProductCode).ThenBy(r => r.WarehouseName).ToList());
    }
}
