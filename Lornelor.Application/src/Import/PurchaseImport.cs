/*
 * Loads the names an import can match against, for the company in tenant scope: active,
 * non-deleted suppliers and products sorted by name, and non-deleted warehouses. If no company is
 * in scope, the handler returns the missing-company result. Otherwise it runs three no-tracking
 * queries in turn and wraps the three name lists in a success result.
 */
using MediatR;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// What LORNELOR already has, so a Purchase File's names are matched to a
/// Supplier, a Product and a Warehouse.
/// </summary>
public sealed record PurchaseImportLists(
    IReadOnlyList<string> Suppliers,
    IReadOnlyList<string> Products,
    IReadOnlyList<string> Warehouses);

public sealed record GetPurchaseImportListsQuery : IRequest<Result<PurchaseImportLists>>;

public sealed class GetPurchaseImportListsQueryHandler
    : IRequestHandler<GetPurchaseImportListsQuery, Result<PurchaseImportLists>>
{
    private readonly IApplicationDbContext _db;

    public GetPurchaseImportListsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<PurchaseImportLists>> Handle(
        GetPurchaseImportListsQuery request, CancellationToken ct)
    {
        // Every query below filters on this companyId, so the lists cannot be built without it.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<PurchaseImportLists>();

        var suppliers = await _db.Suppliers.AsNoTracking()
            .Where(s => s.CompanyId == companyId && !s.IsDeleted && s.IsActive)
            .OrderBy(s => s.Name).Select(s => s.Name).ToListAsync(ct);
        var products = await _db.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.IsActive)
            .OrderBy(p => p.Name).Select(p => p.Name).ToListAsync(ct);
        // Warehouses skip the IsActive filter and are ordered by CreatedOn rather than by name, so
        // the earliest-created warehouse is listed first.
        var warehouses = await _db.Warehouses.AsNoTracking()
            .Where(w => w.CompanyId == companyId && !w.IsDeleted)
            .OrderBy(w => w.CreatedOn).Select(w => w.Name).ToListAsync(ct);

        return Result.Success(new PurchaseImportLists(suppliers, products, warehouses));
    }
}
