/*
 * Builds the Sales by Item Group report for the current company. After the company and gate
 * checks, it loads taxed sales lines for the date range, maps each product to its item group, and
 * fetches cost of sales keyed by document and product unless costs are hidden. Lines are grouped
 * by trimmed item group, summed, rounded to two decimals and sorted by sales, highest first.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// Sales by Item Group — sales, sales tax and cost of sales, grouped by the product's
/// item group (blank reads as "(No group)").
/// </summary>
public sealed class GetSalesByItemGroupQueryHandler : IRequestHandler<GetSalesByItemGroupQuery, Result<IReadOnlyList<SalesByItemGroupRowDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetSalesByItemGroupQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<IReadOnlyList<SalesByItemGroupRowDto>>> Handle(GetSalesByItemGroupQuery request, CancellationToken cancellationToken)
    {
        // Without a company id the handler stops before any query runs.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<SalesByItemGroupRowDto>>();

        var refusal = ReportGate.Refuses("SalesByItemGroup", "Sales by Item Group");
        // A non-null refusal ends the request as a failure before any data is read.
        if (refusal is not null) return Result.Failure<IReadOnlyList<SalesByItemGroupRowDto>>(refusal);
        var globalFrom = await ReportGate.FromAsync(_context, companyId, request.FromDate, cancellationToken);

        var taxed = await ReportLineTaxes.SalesAsync(_context, companyId, globalFrom, request.ToDate, cancellationToken);

        var groups = await _context.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId)
            .Select(p => new { p.Id, p.ItemGroup })
            .ToDictionaryAsync(p => p.Id, p => p.ItemGroup, cancellationToken);

        // When costs are hidden, this empty dictionary makes every cost lookup return zero.
        var cost = ReportGate.HidesCosts
            ? new Dictionary<(Guid DocumentId, Guid ProductId), decimal>()
            : await StockReports.CostOfSalesAsync(_context, companyId,
                taxed.Select(l => l.DocumentId).Distinct().ToList(), cancellationToken);

        var rows = taxed
            .GroupBy(l =>
            {
                // A product missing from the lookup gives null and falls into "(No group)", and
                // trimming merges " Food " with "Food".
                var group = groups.GetValueOrDefault(l.ProductId);
                return string.IsNullOrWhiteSpace(group) ? "(No group)" : group.Trim();
            })
            .Select(g => new SalesByItemGroupRowDto(
                g.Key,
                g.Select(l => l.ProductId).Distinct().Count(),
                g.Sum(l => l.Quantity),
                Math.Round(g.Sum(l => l.Value), 2),
                Math.Round(g.Sum(l => l.SalesTax), 2),
                Math.Round(g.Select(l => (l.DocumentId, l.ProductId)).Distinct().Sum(k => cost.GetValueOrDefault(k)), 2)))
            .OrderByDescending(r => r.Sales)
            .ToList();

        return Result.Success<IReadOnlyList<SalesByItemGroupRowDto>>(rows);
    }
}
