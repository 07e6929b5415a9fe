/*
 * Values the current company's stock with one row per stock line of a live product, optionally
 * narrowed to one warehouse or brand. Each row starts as quantity times average cost. Journal sums
 * per product and warehouse then replace that value wherever the row's warehouse name resolves to
 * an id that has journal entries.
 */
namespace Lornelor.Application.Features.Reporting;

using MediatR;
using Lornelor.Application.Common;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;

/// <summary>
/// Both filters are optional, and a null leaves that dimension unfiltered.
/// </summary>
public record GetInventoryValuationQuery(Guid? WarehouseId = null, Guid? BrandId = null) : IRequest<Result<IReadOnlyList<InventoryValuationRowDto>>>;

public sealed class GetInventoryValuationQueryHandler : IRequestHandler<GetInventoryValuationQuery, Result<IReadOnlyList<InventoryValuationRowDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetInventoryValuationQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<IReadOnlyList<InventoryValuationRowDto>>> Handle(GetInventoryValuationQuery request, CancellationToken cancellationToken)
    {
        // This one company id scopes all three reads: the stock lines, the journal sums and the
        // warehouse lookup.
        var companyId = _context.CurrentCompanyId;

        // One valuation row per product and warehouse stock line: quantity, carrying average cost
        // and their value.
        var query =
            from st in _context.ProductStocks.AsNoTracking()
            join p in _context.Products.AsNoTracking() on st.ProductId equals p.Id
            from w in _context.Warehouses.AsNoTracking().Where(w => w.Id == st.WarehouseId).DefaultIfEmpty()
            where st.CompanyId == companyId && !st.IsDeleted && !p.IsDeleted
            select new { st, p, WarehouseName = w != null ? w.Name : null };

        // The filters are added before the query is materialised, so they run in the database
        // ahead of the projection.
        if (request.WarehouseId is { } warehouseId)
            query = query.Where(v => v.st.WarehouseId == warehouseId);

        if (request.BrandId is { } brandId)
            query = query.Where(v => v.p.BrandId == brandId);

        // This value stands unless a journal sum replaces it below, and only a replaced value is
        // rounded.
        var rows = await query
            .Select(v => new InventoryValuationRowDto(v.p.Id, v.p.Code, v.p.Name, v.WarehouseName,
                v.st.Quantity, v.st.AverageCost, v.st.Quantity * v.st.AverageCost))
            .ToListAsync(cancellationToken);

        // Booked figure per (product, warehouse) from the movement journal.
        var journal = await _context.StockLedgerEntries
            .AsNoTracking()
            .Where(j => j.CompanyId == companyId && !j.IsDeleted)
            .GroupBy(j => new { j.ProductId, j.WarehouseId })
            .Select(g => new
            {
                g.Key.ProductId,
                g.Key.WarehouseId,
                Value = g.Sum(j => j.Quantity * j.UnitCost)
            })
            .ToListAsync(cancellationToken);

        // GroupBy gives one entry per key, so this dictionary meets no duplicate key. For example,
        // a product and warehouse with entries of 3 at 1.333 and 2 at 1.5 sums to 6.999, and that
        // row is restated as 7.00.
        var booked = journal
            .ToDictionary(g => (g.ProductId, g.WarehouseId), g => g.Value);

        // Only live warehouses are mapped, so a row whose warehouse name matches none keeps its
        // cost-based value.
        var warehouses = await _context.Warehouses.AsNoTracking()
            .Where(w => w.CompanyId == companyId && !w.IsDeleted)
            .ToDictionaryAsync(w => w.Name, w => w.Id, cancellationToken);

        // Restate each row's value from the journal where the layer is booked there.
        var result = rows
            .Select(r => warehouses.TryGetValue(r.WarehouseName, out var rowWarehouseId)
                         && booked.TryGetValue((r.ProductId, rowWarehouseId), out var value)
                ? r with { Value = Math.Round(value, 2) }
                : r)
            .ToList();

        // The result is always success, and it is an empty list when no stock line matches.
        return Result.Success<IReadOnlyList<InventoryValuationRowDto>>(result);
    }
}
