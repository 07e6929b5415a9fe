using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Pos;

/// <summary>
/// The most-rung-up products at the till, from real sales.
/// Computing it from the sales lines means it stays true as the business changes.
/// </summary>
public sealed class GetPosQuickItemsQueryHandler : IRequestHandler<GetPosQuickItemsQuery, Result<IReadOnlyList<PosProductDto>>>
{
    private readonly IApplicationDbContext _db;
    private readonly IDateTimeProvider _clock;

    public GetPosQuickItemsQueryHandler(IApplicationDbContext db, IDateTimeProvider clock)
    {
        _db = db;
        _clock = clock;
    }

    public async Task<Result<IReadOnlyList<PosProductDto>>> Handle(GetPosQuickItemsQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<PosProductDto>>();

        var options = await CompanyOptions.LoadAsync(_db, companyId, ct);
        // Switched off is a success with an empty list, not an error.
        if (!options.Till.QuickItems)
            return Result.Success<IReadOnlyList<PosProductDto>>([]);

        // What the owner has asked the till to show at most, clamped so a value outside the
        // allowed range can never change the shape of the screen.
        var count = Math.Clamp(options.Till.QuickItemCount, 4, 24);

        // A window, not all time: this is a picker, and an old product nobody now ships should
        // drop out of it on its own.
        var since = _clock.LocalNow.Date.AddDays(-30);

        // Counts sales lines, not units sold: a line of 10 units and a line of 1 unit each add 1.
        // Products with equal counts come in no set order, so at the cut-off either may be kept.
        var top = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && i.IsPosSale && i.Status == DocumentStatus.Posted
                        && !i.IsDeleted && i.InvoiceDate >= since)
            .SelectMany(i => i.Lines.Where(l => !l.IsDeleted))
            .GroupBy(l => l.ProductId)
            .Select(g => new { ProductId = g.Key, Times = g.Count() })
            .OrderByDescending(x => x.Times)
            .Take(count)
            .ToListAsync(ct);

        var ids = top.Select(t => t.ProductId).ToList();

        // Inactive or deleted products are dropped here and not replaced, so the list can be
        // shorter than count.
        var products = await _db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id) && p.IsActive && !p.IsDeleted)
            .ToDictionaryAsync(p => p.Id, ct);

        // At most one live stock row per product in this warehouse is expected; a second would
        // make ToDictionaryAsync throw. A product with no row shows 0.
        var stock = await _db.ProductStocks.AsNoTracking()
            .Where(s => ids.Contains(s.ProductId)
                        && s.WarehouseId == request.WarehouseId
                        && !s.IsDeleted)
            .ToDictionaryAsync(s => s.ProductId, s => s.Quantity, ct);

        // Order preserved from the aggregation — most used first.
        var result = top
            .Where(t => products.ContainsKey(t.ProductId))
            .Select(t => products[t.ProductId])
            .Select(p => new PosProductDto(
                p.Id, p.Code, p.Barcode, p.Name, p.SalePrice,
                stock.GetValueOrDefault(p.Id),
                null))
            .ToList();

        return Result.Success<IReadOnlyList<PosProductDto>>(result);
    }
}
