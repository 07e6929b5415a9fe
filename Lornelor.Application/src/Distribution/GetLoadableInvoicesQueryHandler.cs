using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Distribution;

// ONE ROUTE / ONE SALESMAN PER LOAD SHEET.  Each sales invoice (شيلات مبيعات) is DISTRIBUTED on a load sheet:
//   loadable  = no load sheet of its own (LoadSheetId is null), within date (+route/salesman) → can be added
//   POS excluded.
// Each row carries its shop's route (many → ONE) so the list can be grouped by route.
public sealed class GetLoadableInvoicesQueryHandler : IRequestHandler<GetLoadableInvoicesQuery, Result<IReadOnlyList<LoadableInvoiceDto>>>
{
    private readonly IApplicationDbContext _db;
    public GetLoadableInvoicesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<LoadableInvoiceDto>>> Handle(GetLoadableInvoicesQuery request, CancellationToken ct)
    {
        // Without a company in scope, no query runs.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<LoadableInvoiceDto>>();

        var from = request.From.Date;
        // The upper bound is exclusive and falls at midnight after To, so all of To's day is
        // included. For example, To = 5 March 14:30 gives to = 6 March 00:00.
        var to = request.To.Date.AddDays(1);

        // 1) candidates — posted sales, not deleted, not a POS cash sale (مبيعات فقط), not yet on a load sheet.
        //    Capped at 3000 rows.
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId
                        && !i.IsDeleted
                        && i.Status == DocumentStatus.Posted
                        && !i.IsPosSale
                        && i.LoadSheetId == null
                        && i.InvoiceDate >= from && i.InvoiceDate < to
                        && (!request.SalesmanId.HasValue || i.SalesmanId == request.SalesmanId)
                        && (!request.RouteId.HasValue || _db.Customers.Any(c => c.Id == i.CustomerId && c.RouteId == request.RouteId)))
            .OrderBy(i => i.InvoiceDate).ThenBy(i => i.InvoiceNumber)
            .Take(3000)
            // projection (no tracking) — id is needed for the client-side route/salesman filter below.
            .Select(i => new { i.Id, i.InvoiceNumber, i.InvoiceDate, i.CustomerId, i.CustomerName, i.SalesmanId, i.SalesmanName, i.TotalAmount })
            .ToListAsync(ct);

        // 2) each shop's single route (many → ONE)
        var customerIds = invoices.Where(i => i.CustomerId.HasValue).Select(i => i.CustomerId!.Value).Distinct().ToList();
        // No company filter is needed here, because the ids come from invoices already scoped to
        // this company.
        var shopRoute = await _db.Customers.AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.RouteId, ct);

        // 3) route names
        var routes = await _db.SalesRoutes.AsNoTracking()
            .Where(r => r.CompanyId == companyId)
            .ToDictionaryAsync(r => r.Id, r => r.Name, ct);

        // This query is deferred. The filters below build on it, and it all runs once at ToList.
        // The same route/salesman conditions are also applied in step 1, before the 3000-row cap.
        var dtos = invoices.Select(i =>
        {
            // An invoice with no customer gets no route. The route name stays null when the route
            // is not among this company's routes.
            var rid = i.CustomerId.HasValue ? shopRoute.GetValueOrDefault(i.CustomerId.Value) : (Guid?)null;
            return new LoadableInvoiceDto(
                i.Id, i.InvoiceNumber, i.InvoiceDate, i.CustomerId, i.CustomerName,
                rid, rid.HasValue ? routes.GetValueOrDefault(rid.Value) : null,
                i.SalesmanId, i.SalesmanName, i.TotalAmount);
        });

        // 4) OPTIONAL route / salesman filters. An invoice with no route is never
        //    matched by a route filter; with no salesman, never by a salesman filter.
        if (request.RouteId.HasValue)
        {
            // Copied to a local so the lambda captures the value instead of the request.
            var rid = request.RouteId.Value;
            dtos = dtos.Where(r => r.RouteId == rid);
        }
        if (request.SalesmanId.HasValue)
        {
            var sid = request.SalesmanId.Value;
            dtos = dtos.Where(r => r.SalesmanId == sid);
        }

        return Result.Success<IReadOnlyList<LoadableInvoiceDto>>(dtos.ToList());
    }
}
