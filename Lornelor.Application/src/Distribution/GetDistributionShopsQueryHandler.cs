/*
 * Lists a company's non-deleted customers as Distribution shop rows, ordered by name and capped at
 * 20,000. The company comes from the tenant scope, and the optional route and off-route filters
 * narrow the query before it runs as one read-only database call.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Distribution;

/// <summary>Shops for the Distribution screen, with what each one owes - route, type and credit days.</summary>
public sealed class GetDistributionShopsQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetDistributionShopsQuery, Result<IReadOnlyList<DistributionShopDto>>>
{
    public async Task<Result<IReadOnlyList<DistributionShopDto>>> Handle(GetDistributionShopsQuery request, CancellationToken ct)
    {
        // Without a company in scope, no query runs and the missing-company failure is returned.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<DistributionShopDto>>();

        IQueryable<Domain.Entities.Customer> query = db.Customers
            .AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted);

        if (request.RouteId is { } rid)
        {
            query = query.Where(c => c.RouteId == rid);
        }

        // Both filters can apply together, and then no shop matches, because a RouteId cannot both
        // equal rid and be null.
        if (request.OffRouteOnly)
        {
            query = query.Where(c => c.RouteId == null);
        }

        var rows = await query
            .OrderBy(c => c.Name)
            .Take(20000)
            .Select(c => new DistributionShopDto(
                c.Id, c.Code, c.Name, c.City, c.Address, c.Phone,
                c.RouteId, c.ShopType, c.CreditDays, c.OutstandingBalance, c.IsActive))
            .ToListAsync(ct);

        return Result.Success<IReadOnlyList<DistributionShopDto>>(rows);
    }
}
