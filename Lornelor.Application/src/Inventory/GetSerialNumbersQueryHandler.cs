/*
 * Lists the current company's non-deleted serial numbers as display rows. The list can be limited
 * to in-stock serials and filtered by a search text that matches either the serial or the
 * product's code or name. The handler resolves the company from the tenant scope and builds the
 * filtered query. It then reads at most 2000 rows, newest by in-date first, and fills in product
 * and warehouse names from two dictionaries loaded afterwards.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Inventory;

public sealed class GetSerialNumbersQueryHandler : IRequestHandler<GetSerialNumbersQuery, Result<IReadOnlyList<SerialRowDto>>>
{
    private readonly IApplicationDbContext _db;
    public GetSerialNumbersQueryHandler(IApplicationDbContext db) { _db = db; }

    public async Task<Result<IReadOnlyList<SerialRowDto>>> Handle(GetSerialNumbersQuery request, CancellationToken ct)
    {
        // With no company id the handler returns the tenant-scope failure result and queries
        // nothing.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<SerialRowDto>>();

        var query = _db.SerialNumbers.AsNoTracking().Where(s => s.CompanyId == companyId && !s.IsDeleted);
        if (request.InStockOnly)
            query = query.Where(s => s.Status == SerialStatus.InStock);

        // A null or whitespace-only search adds no filter; for example, "  Ab " becomes "ab"
        // before comparison.
        var search = request.Search?.Trim();
        if (!string.IsNullOrEmpty(search))
        {
            var lower = search.ToLower();
            // Products matching the search by code or name (a product may have several serials)
            var matching = await _db.Products.AsNoTracking()
                .Where(p => p.CompanyId == companyId && (p.Name.ToLower().Contains(lower) || p.Code.ToLower().Contains(lower)))
                .Select(p => p.Id)
                .ToListAsync(ct);
            // A serial matches if its own text contains the term or its product id is among the
            // ids loaded just above.
            query = query.Where(s => s.Serial.ToLower().Contains(lower) || matching.Contains(s.ProductId));
        }

        // Cap the result set (newest first).
        var serials = await query.OrderByDescending(s => s.InDate).Take(2000).ToListAsync(ct);

        // Resolve product and warehouse names in two small lookups rather than N+1 reads or a 3-way join.
        var productIds = serials.Select(s => s.ProductId).Distinct().ToList();
        // These ids come only from serials already filtered by company, so this lookup needs no
        // company filter of its own.
        var products = await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Code, p.Name })
            .ToDictionaryAsync(p => p.Id, ct);

        var warehouses = await _db.Warehouses.AsNoTracking()
            .Where(x => x.CompanyId == companyId)
            .Select(x => new { x.Id, x.Name })
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        // A product id missing from the dictionary yields an empty code and name rather than
        // failing.
        var rows = serials.Select(s => new SerialRowDto(
            s.Id, s.ProductId,
            products.GetValueOrDefault(s.ProductId)?.Code ?? string.Empty,
            products.GetValueOrDefault(s.ProductId)?.Name ?? string.Empty,
            s.Serial, s.Status,
            s.Status == SerialStatus.InStock ? warehouses.GetValueOrDefault(s.WarehouseId) ?? string.Empty : string.Empty,
            s.InReferenceNumber, s.InDate, s.OutReferenceNumber, s.OutDate)).ToList();

        return Result.Success<IReadOnlyList<SerialRowDto>>(rows);
    }
}
