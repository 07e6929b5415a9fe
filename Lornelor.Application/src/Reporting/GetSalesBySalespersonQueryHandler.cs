/*
 * Builds a per-salesperson sales summary for the current company. After tenant and report-access
 * checks, it loads non-draft, non-void invoices in an optional date range, attributes each to a
 * salesperson using the company's commission settings, and totals them per person. Filtering and
 * net calculation run in the query; attribution, grouping and sorting run in memory.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Reporting;

/// <summary>Sales By Salesperson report.</summary>
public sealed class GetSalesBySalespersonQueryHandler(IApplicationDbContext db) : IRequestHandler<GetSalesBySalespersonQuery, Result<IReadOnlyList<SalesBySalespersonRowDto>>>
{
    public async Task<Result<IReadOnlyList<SalesBySalespersonRowDto>>> Handle(GetSalesBySalespersonQuery request, CancellationToken ct)
    {
        // Without a company in scope the handler returns before any query runs.
        if (!TenantScope.TryGetCompanyId(out var companyId)) 
            return TenantScope.MissingCompany<IReadOnlyList<SalesBySalespersonRowDto>>();
            
        // A non-null refusal becomes the failure result.
        var refused = ReportGate.Refuses("SalesBySalesperson", "Sales by Salesperson");
        if (refused is not null) 
            return Result.Failure<IReadOnlyList<SalesBySalespersonRowDto>>(refused);
            
        // A null start date means no lower bound is applied.
        var from = await ReportGate.FromAsync(db, companyId, request.FromDate, ct);
        bool hideCost = ReportGate.HidesCosts;

        var q = db.SalesInvoices.AsNoTracking().Where(i => i.CompanyId == companyId && !i.IsDeleted && i.Status != Domain.Enums.DocumentStatus.Draft && i.Status != Domain.Enums.DocumentStatus.Void);
        if (from is { } f) 
            q = q.Where(i => i.InvoiceDate >= f.Date);
        // Both bounds are inclusive and use only the date part of the requested values.
        if (request.ToDate is { } to) 
            q = q.Where(i => i.InvoiceDate <= to.Date);

        // Net is subtotal minus discount, e.g. 100 − 10 = 90; tax stays separate.
        var rows = await q.Select(i => new
        {
            i.CustomerId, i.SalesmanId, i.SalesmanName,
            Net = i.SubTotal - i.DiscountAmount,
            i.CostOfGoodsSold,
            i.TaxAmount
        }).ToListAsync(ct);

        // Resolve the attribution chain: the invoice's salesperson first,
        // then the rep assigned to the customer.
        var settings = (await CompanyOptions.LoadAsync(db, companyId, ct)).SalesCommission;
        var map = settings.CustomerSalesman ?? new();
        var names = (settings.Salesmen ?? new()).ToDictionary(s => s.EmployeeId, s => s.Name);

        var resolved = rows.Select(s =>
        {
            // Without an invoice salesperson or a customer rep, the sale is unattributed (null).
            Guid? who = s.SalesmanId
                        ?? (s.CustomerId is { } c && map.TryGetValue(c, out var m) ? m : null);
            string name = who is { } w
                          ? s.SalesmanName ?? names.GetValueOrDefault(w) ?? "Salesperson"
                          : "No salesperson";
            return new { Who = who, Name = name, s.CustomerId, s.Net, s.CostOfGoodsSold, s.TaxAmount };
        });

        var data = resolved.GroupBy(s => s.Who).Select(g =>
        {
            // A name from settings overrides invoice names, so one person shows one name; the null
            // group keeps "No salesperson".
            var name = g.Key is { } k && names.TryGetValue(k, out var nm) ? nm : g.First().Name;
            // Invoices without a customer are not counted as customers; cost becomes 0 when costs
            // are hidden.
            return new SalesBySalespersonRowDto(g.Key, name, g.Count(),
                g.Select(s => s.CustomerId).Where(c => c.HasValue).Distinct().Count(),
                g.Sum(s => s.Net),
                hideCost ? 0 : g.Sum(s => s.CostOfGoodsSold),
                g.Sum(s => s.TaxAmount));
        })
        // Unattributed sales sort last; the rest by net sales, highest first.
        .OrderBy(r => r.SalesmanId is null).ThenByDescending(r => r.NetSales).ToList();

        // No matching invoices yields an empty list, not a failure.
        return Result.Success<IReadOnlyList<SalesBySalespersonRowDto>>(data);
    }
}
