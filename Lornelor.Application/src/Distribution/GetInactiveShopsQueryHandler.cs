/*
 * Lists a company's active customers whose latest non-draft, non-cancelled sales invoice is older
 * than the requested window, or who have never been invoiced. Handle loads the customers
 * (optionally for one route), then each one's latest invoice date, then route names, and joins
 * them in memory. Within each route name, shops with no invoice come first, then the longest idle.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Distribution;

/// <summary>
/// "Shops Not Updated Since" — customers that haven't received an invoice in N days.
/// Answers ops: <i>which shops need re-visiting?</i>
/// </summary>
public sealed class GetInactiveShopsQueryHandler : IRequestHandler<GetInactiveShopsQuery, Result<IReadOnlyList<InactiveShopDto>>>
{
    private readonly IApplicationDbContext         db;
    private readonly IDateTimeProvider             clock;

    public GetInactiveShopsQueryHandler(IApplicationDbContext db, IDateTimeProvider clock)
    { this.db = db; this.clock = clock; }

    public async Task<Result<IReadOnlyList<InactiveShopDto>>> Handle(GetInactiveShopsQuery request, CancellationToken ct)
    {
        // With no company id in the tenant scope, the failure result is returned before any query
        // runs.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<InactiveShopDto>>();
        var today = clock.LocalNow.Date;
        // Days is clamped to 1..3650, so zero or a negative value still means one day; for
        // example, Days = 30 on 10 March gives since = 8 February, and a shop last invoiced on 7
        // February is listed.
        var since = today.AddDays(-Math.Clamp(request.Days, 1, 3650));

        var customers = db.Customers.AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted && c.IsActive);
        if (request.RouteId is { } rid) customers = customers.Where(c => c.RouteId == rid);
        var shops = await customers
            .Select(c => new { c.Id, c.Code, c.Name, c.RouteId, c.Phone, c.OutstandingBalance })
            .ToListAsync(ct);

        // Last active-status invoice date per customer = "shop last updated".
        var ids = shops.Select(c => c.Id).ToList();
        // Only invoices of the customers already loaded are read, and the dictionary holds only
        // customers with at least one qualifying invoice.
        var last = await db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted
                     && i.CustomerId != null && ids.Contains(i.CustomerId.Value)
                     && (int)i.Status != (int)DocumentStatus.Draft && (int)i.Status != (int)DocumentStatus.Cancelled)
            .GroupBy(i => i.CustomerId)
            .Select(g => new { g.Key, Last = g.Max(i => i.InvoiceDate) })
            .ToDictionaryAsync(g => g.Key!.Value, g => g.Last, ct);

        var routes = await db.SalesRoutes.AsNoTracking()
            .Where(r => r.CompanyId == companyId)
            .ToDictionaryAsync(r => r.Id, r => r.Name, ct);

        // A customer missing from last has never been invoiced, so it is always listed.
        var result = shops
            .Where(c => !last.TryGetValue(c.Id, out var d) || d < since)
            .Select(c =>
            {
                DateTime? d = last.TryGetValue(c.Id, out var found) ? found : null;
                // Days is counted in whole calendar days from the invoice date to today; a null
                // Days sorts as int.MaxValue, which puts never-invoiced shops first.
                return new InactiveShopDto(c.Id, c.Code, c.Name,
                    c.RouteId is { } r ? routes.GetValueOrDefault(r) : null, c.Phone,
                    d, d is { } ld ? (today - ld.Date).Days : null,
                    c.OutstandingBalance);
            })
            .OrderBy(c => c.Route).ThenByDescending(c => c.Days ?? int.MaxValue)
            .ToList();

        return Result.Success<IReadOnlyList<InactiveShopDto>>(result);
    }
}
