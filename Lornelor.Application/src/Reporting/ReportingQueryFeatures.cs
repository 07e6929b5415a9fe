using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Reporting;

// ---------------------------------------------------------------------------
// STOCK BY BRAND — the inventory valuation rows grouped to one row per brand:
// distinct product count, total qty and total cost value. Lines with no brand
// bucket under a (No brand) row. WarehouseId filters in place (null = whole
// company). The value column is zeroed for callers whose costs are hidden.
// Built over the valuation query — read-only, nothing moves.
// ---------------------------------------------------------------------------
public record GetStockByBrandQuery(Guid? WarehouseId = null) : IRequest<Result<IReadOnlyList<StockByBrandRowDto>>>;

public sealed class GetStockByBrandQueryHandler
    : IRequestHandler<GetStockByBrandQuery, Result<IReadOnlyList<StockByBrandRowDto>>>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;

    public GetStockByBrandQueryHandler(IApplicationDbContext db, ISender sender)
    {
        _db = db;
        _sender = sender;
    }

    public async Task<Result<IReadOnlyList<StockByBrandRowDto>>> Handle(
        GetStockByBrandQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<StockByBrandRowDto>>();

        var gateDeny = Features.Auth.Roles.ReportGate.Refuses("StockByBrand", "Stock by Brand");
        if (gateDeny is not null) return Result.Failure<IReadOnlyList<StockByBrandRowDto>>(gateDeny);

        var val = await _sender.Send(new GetInventoryValuationQuery(request.WarehouseId), ct);
        if (val.IsFailure)
            return Result.Failure<IReadOnlyList<StockByBrandRowDto>>(val.Error);

        // Products without a brand map to Guid.Empty, and valuation rows whose product is missing
        // here also fall back to Guid.Empty, so both land in the (No brand) row.
        var brandOf = await _db.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId)
            .Select(p => new { p.Id, p.BrandId })
            .ToDictionaryAsync(p => p.Id, p => p.BrandId ?? Guid.Empty, ct);

        var names = await _db.Brands.AsNoTracking()
            .Where(b => b.CompanyId == companyId)
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        var hideValuation = Features.Auth.Roles.ReportGate.HidesCosts;
        var rows = val.Value
            .GroupBy(r => brandOf.GetValueOrDefault(r.ProductId))
            .Select(g => new StockByBrandRowDto(
                g.Key,
                g.Key == Guid.Empty ? "(No brand)" : names.GetValueOrDefault(g.Key, "(No brand)"),
                g.Select(r => r.ProductId).Distinct().Count(),
                g.Sum(r => r.Quantity),
                hideValuation ? 0m : System.Math.Round(g.Sum(r => r.Value), 2)))
            .OrderByDescending(r => r.Value)
            .ThenBy(r => r.Brand)
            .ToList();

        return Result.Success<IReadOnlyList<StockByBrandRowDto>>(rows);
    }
}
