/*
 * Builds a customer-by-item sales report for a date range, limited to the products of a chosen
 * principal, a brand, or both. After permission and tenant checks, it turns the filters into a
 * list of product ids. That list gates both the invoice lines it loads and the returns it appends
 * as negative lines. The combined lines are grouped per customer and item, then filled in with
 * shop details and route names.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Distribution
{
    // =====================================================================
    // Report 26.2 - secondary sales: customer-wise item sales, straight from the books.
    //
    // The principal is chosen by how it is STORED: a product carries its
    // principal as its DefaultSupplierId, so picking the principal takes its products
    // but not invoices routed through a different supplier.
    // =====================================================================

    public sealed class GetSecondarySalesQueryHandler(
        IApplicationDbContext db, ICurrentUserService currentUser)
        : IRequestHandler<GetSecondarySalesQuery, Result<IReadOnlyList<SecondarySaleRowDto>>>
    {
        /// <summary>
        /// The checks fail in this order: permission, company, range length, missing filter.
        /// </summary>
        public async Task<Result<IReadOnlyList<SecondarySaleRowDto>>> Handle(
            GetSecondarySalesQuery request, CancellationToken ct)
        {
            var denied = PermissionGuard.Deny(currentUser, "CanViewReports", "see this report");
            if (denied is not null) return Result.Failure<IReadOnlyList<SecondarySaleRowDto>>(denied);
            if (!TenantScope.TryGetCompanyId(out var companyId))
                return TenantScope.MissingCompany<IReadOnlyList<SecondarySaleRowDto>>();

            // The end is exclusive and pushed one day on: From 1 Jan and To 31 Jan give [1 Jan, 1
            // Feb), so invoices at any time on the 31st count.
            var from = request.From.Date;
            var to = request.To.Date.AddDays(1);
            // The span includes that extra day, so a full year is 366 or 367 days and still
            // passes.
            if ((to - from).TotalDays > 400)
                return Result.Failure<IReadOnlyList<SecondarySaleRowDto>>("Choose up to a year at a time.");

            // Without either filter every product of the company would be in scope.
            if (request.PrincipalId is null && request.BrandId is null)
                return Result.Failure<IReadOnlyList<SecondarySaleRowDto>>("Choose the principal or a brand.");

            // ---- the items in scope (stored on the item, so invoices routed through another supplier drop out)
            var items = db.Products.AsNoTracking().Where(p => p.CompanyId == companyId);
            // When both filters are given, a product must match both.
            if (request.PrincipalId is { } sid) items = items.Where(p => p.DefaultSupplierId == sid);
            if (request.BrandId is { } bid) items = items.Where(p => p.BrandId == bid);
            // An empty id list yields no sales and no returns, so the report comes back empty.
            var itemIds = await items.Select(p => p.Id).ToListAsync(ct);

            // ---- the sales (not deleted, neither draft nor cancelled, in range)
            var soldQ = from l in db.SalesInvoiceLines.AsNoTracking()
                        join i in db.SalesInvoices.AsNoTracking() on l.SalesInvoiceId equals i.Id
                        where i.CompanyId == companyId && !i.IsDeleted
                              && i.InvoiceDate >= @from && i.InvoiceDate < to
                              && i.Status != DocumentStatus.Draft
                              && i.Status != DocumentStatus.Cancelled
                              && itemIds.Contains(l.ProductId)
                        select new SoldLine(i.CustomerId, i.CustomerName, l.ProductCode,
                                            l.ProductName, l.Quantity, l.LineTotal, l.DiscountAmount);
            // Only the first 200,000 matching lines are loaded.
            var sold = await soldQ.Take(200000).ToListAsync(ct);

            // ---- the returns inside the period
            var backs = await DistributionReturns.LoadAsync(db, companyId, from, to, ct);
            if (backs.Count > 0)
            {
                // Returned product ids are kept only if they are in this set, so the filters apply
                // to returns too.
                var soldItems = itemIds.ToHashSet();
                var backCustomers = backs.Where(b => b.CustomerId.HasValue)
                    .Select(b => b.CustomerId!.Value).Distinct().ToList();

                // Names from the customer record are loaded first and then overwritten below. That
                // way a return lands in the same group as the customer's invoiced sales, since the
                // customer name is part of the grouping key.
                var backNames = await db.Customers.AsNoTracking()
                    .Where(c => backCustomers.Contains(c.Id))
                    .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
                // a customer who also bought in the period is named as on the invoice;
                // otherwise the name comes from the customer record
                foreach (var s in sold.Where(s => s.CustomerId.HasValue))
                    backNames[s.CustomerId!.Value] = s.CustomerName;

                // These are only the returned items that are in scope; their code and name are
                // looked up next.
                var backItems = backs.SelectMany(b => b.Lines).Select(l => l.ProductId)
                    .Where(soldItems.Contains).Distinct().ToList();

                var itemNames = await db.Products.AsNoTracking()
                    .Where(p => backItems.Contains(p.Id))
                    .Select(p => new { p.Id, p.Code, p.Name })
                    .ToDictionaryAsync(p => p.Id, ct);

                // Returns enter with negated quantity and value and no discount. Example: 10 units
                // sold for 1000 and 2 returned worth 200 give a row of 8 and 800. A return with no
                // customer, or an unknown one, gets an empty name.
                sold.AddRange(backs.SelectMany(b => b.Lines.Where(l => itemNames.ContainsKey(l.ProductId))
                    .Select(l => new SoldLine(b.CustomerId,
                        b.CustomerId is { } bc ? backNames.GetValueOrDefault(bc) ?? "" : "",
                        itemNames[l.ProductId].Code, itemNames[l.ProductId].Name,
                        -l.Quantity, -l.Value, 0m))).ToList());
            }

            // ---- the shop details the bookkeeper keeps (CNIC, shop type, route)
            var customerIds = sold.Where(s => s.CustomerId.HasValue).Select(s => s.CustomerId!.Value).Distinct().ToList();
            // The lookup covers customers from both sales and returns.
            var shops = await db.Customers.AsNoTracking()
                .Where(c => customerIds.Contains(c.Id))
                .Select(c => new { c.Id, c.Code, c.NTNCNIC, c.City, c.RouteId, c.ShopType })
                .ToDictionaryAsync(c => c.Id, ct);
            // All the company's routes are loaded, and only the ones named by a shop are used.
            var routes = await db.SalesRoutes.AsNoTracking()
                .Where(r => r.CompanyId == companyId)
                .ToDictionaryAsync(r => r.Id, r => r.Name, ct);

            // ---- one row per customer and item ----------
            var rows = sold
                .GroupBy(s => new { s.CustomerId, s.CustomerName, s.ProductCode, s.ProductName })
                .Select(g =>
                {
                    // Lines with no customer, or a customer not found, get an empty code and null
                    // shop fields. A customer whose lines carry different names gets one row per
                    // name.
                    var sh = g.Key.CustomerId is { } cid ? shops.GetValueOrDefault(cid) : null;
                    return new SecondarySaleRowDto(
                        sh?.Code ?? "",
                        g.Key.CustomerName,
                        sh?.NTNCNIC, sh?.City,
                        sh?.RouteId is { } rid ? routes.GetValueOrDefault(rid) : null, sh?.ShopType,
                        g.Key.ProductCode, g.Key.ProductName,
                        g.Sum(x => x.Quantity), g.Sum(x => x.LineTotal), g.Sum(x => x.Off));
                })
                .OrderBy(r => r.ShopName).ThenBy(r => r.ItemName)
                .ToList();

            // Rows are sorted by shop name, then item name.
            return Result.Success<IReadOnlyList<SecondarySaleRowDto>>(rows);
        }
    }
}
