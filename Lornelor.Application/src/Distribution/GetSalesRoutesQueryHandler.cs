/*
 * Returns a company's sales routes with how many shops each route has and the name of its
 * salesman. The handler first needs a company from the tenant scope. It then runs three reads: the
 * routes, a per-route count of customers, and an employee-name lookup. The three are joined in
 * memory into DTOs.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Distribution;
public sealed class GetSalesRoutesQueryHandler
    : IRequestHandler<GetSalesRoutesQuery, Result<IReadOnlyList<SalesRouteDto>>>
{
    private readonly IApplicationDbContext _db;

    public GetSalesRoutesQueryHandler(IApplicationDbContext db)
        => _db = db;

    public async Task<Result<IReadOnlyList<SalesRouteDto>>> Handle(GetSalesRoutesQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<SalesRouteDto>>();

        // When ActiveOnly is false, the second filter is true for every row, so inactive routes
        // are listed too.
        var routes = await _db.SalesRoutes.AsNoTracking()
            .Where(r => r.CompanyId == companyId && !r.IsDeleted)
            .Where(r => !request.ActiveOnly || r.IsActive)
            .OrderBy(r => r.Code)
            .ToListAsync(ct);

        // Only routes that have at least one live customer get a key, so GetValueOrDefault below
        // gives 0 for the rest. For example, a route with three customers shows 3 and an empty
        // route shows 0.
        var shops = await _db.Customers.AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted && c.RouteId != null)
            .GroupBy(c => c.RouteId)
            .Select(g => new { RouteId = g.Key!.Value, Shops = g.Count() })
            .ToDictionaryAsync(g => g.RouteId, g => g.Shops, ct);
        var names = await DistributionNames.EmployeesAsync(_db, companyId, ct);

        return Result.Success<IReadOnlyList<SalesRouteDto>>(routes.Select(r => new SalesRouteDto(
            r.Id,
            r.Code,
            r.Name,
            r.Area,
            r.VisitDays,
            r.SalesmanId,
            r.SalesmanId is { } s ? names.GetValueOrDefault(s) : null,
            r.IsActive,
            shops.GetValueOrDefault(r.Id))).ToList());
    }
}
