/*
 * Builds a productivity report for the caller's company over an inclusive date range, with one row
 * per sales route and then one row per salesman. After a permission check and a tenant check, it
 * loads the company's non-draft, non-cancelled customer invoices, its active customers with their
 * routes, its routes and its employee names, and then aggregates everything in memory. Route rows
 * count invoices on the route's own shops, whoever made the sale. Salesman rows take each
 * invoice's seller from SalesmanOf.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Distribution;

public sealed class GetProductivityQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    : IRequestHandler<GetProductivityQuery, Result<IReadOnlyList<ProductivityRowDto>>>
{
    public async Task<Result<IReadOnlyList<ProductivityRowDto>>> Handle(GetProductivityQuery request, CancellationToken ct)
    {
        // The permission check runs before the tenant lookup, so a caller without CanViewReports
        // gets the denial even when no company is set.
        var denied = PermissionGuard.Deny(currentUser, "CanViewReports", "see this report");
        if (denied is not null) return Result.Failure<IReadOnlyList<ProductivityRowDto>>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<ProductivityRowDto>>();

        var from = request.From.Date;
        // The end is exclusive at the following midnight, so From = To = 1 March covers the whole
        // of 1 March, and any time part of From is dropped.
        var to = request.To.Date.AddDays(1);
        var who = await SalesmanOf.LoadAsync(db, companyId, ct);

        var sales = await db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted && i.CustomerId != null
                        && i.InvoiceDate >= from && i.InvoiceDate < to
                        && i.Status != DocumentStatus.Draft && i.Status != DocumentStatus.Cancelled)
            .Select(i => new { i.CustomerId, i.SalesmanId, Net = i.SubTotal - i.DiscountAmount })
            .ToListAsync(ct);

        // Route membership: a sale belongs to the route of its customer.
        var shops = await db.Customers.AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted && c.IsActive)
            .Select(c => new { c.Id, c.RouteId })
            .ToListAsync(ct);

        var routes = await db.SalesRoutes.AsNoTracking()
            .Where(r => r.CompanyId == companyId && !r.IsDeleted)
            .ToListAsync(ct);
        var names = await DistributionNames.EmployeesAsync(db, companyId, ct);

        var sold = sales
            .Select(i => new { i.CustomerId, i.Net, Salesman = who.For(i.SalesmanId, i.CustomerId) });

        var rows = new List<ProductivityRowDto>();
        foreach (var r in routes.OrderBy(r => r.Code))
        {
            // Only active, non-deleted customers belong to a route, so sales to inactive shops
            // appear in no route row but still count toward salesman rows.
            var mine = shops.Where(s => s.RouteId == r.Id).Select(s => s.Id).ToHashSet();
            // On plan: invoices against that route's own shops, by anyone.
            var done = sales.Where(i => mine.Contains(i.CustomerId!.Value)).ToList();
            // Fields are the label, a route flag, shops planned, distinct shops billed, invoice
            // count and net total, where net is subtotal minus discount.
            rows.Add(new ProductivityRowDto(
                $"{r.Code} · {r.Name}", true,
                mine.Count,
                done.Select(i => i.CustomerId).Distinct().Count(),
                done.Count,
                done.Sum(i => i.Net)));
        }

        // Invoices for which who.For yields null are left out of salesman rows, and groups are
        // sorted by the name found in the lookup.
        var bySalesman = sold.Where(i => i.Salesman is not null)
            .GroupBy(i => i.Salesman!.Value).OrderBy(g => names.GetValueOrDefault(g.Key));
        foreach (var g in bySalesman)
        {
            // Coverage: the shops on the salesman's own routes plus every shop he sold to.
            var cut = routes.Where(r => r.SalesmanId == g.Key);
            // Coverage is a distinct union: 10 shops on his routes plus sales to 3 of them and to
            // 2 other shops gives 12.
            var coveredShops = cut.SelectMany(r => shops.Where(s => s.RouteId == r.Id)).Select(s => s.Id)
                .Concat(g.Select(x => x.CustomerId!.Value)).Distinct();
            rows.Add(new ProductivityRowDto(
                names.GetValueOrDefault(g.Key) ?? "Salesman", false,
                coveredShops.Count(),
                g.Select(x => x.CustomerId).Distinct().Count(),
                g.Count(),
                g.Sum(x => x.Net)));
        }
        return Result.Success<IReadOnlyList<ProductivityRowDto>>(rows);
    }
}
