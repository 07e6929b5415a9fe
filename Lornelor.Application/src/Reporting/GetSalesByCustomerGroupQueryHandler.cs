/*
 * Builds the sales by customer group report after checking the tenant company and report access.
 * Sales lines from the start date through ToDate are grouped by each document's main customer
 * group. Each group's quantity, sales, sales tax and cost of sales are summed, the money sums are
 * rounded to two places, and rows are sorted by sales, highest first.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// The sales by customer group report: sales, sales tax and, unless costs are hidden,
/// the cost of sales per customer group.
/// </summary>
public sealed class GetSalesByCustomerGroupQueryHandler : IRequestHandler<GetSalesByCustomerGroupQuery, Result<IReadOnlyList<SalesByCustomerGroupRowDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetSalesByCustomerGroupQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<IReadOnlyList<SalesByCustomerGroupRowDto>>> Handle(GetSalesByCustomerGroupQuery request, CancellationToken cancellationToken)
    {
        // The tenant check runs before the access check, so a missing company is reported even for
        // a refused user.
        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<IReadOnlyList<SalesByCustomerGroupRowDto>>();
        }

        if (Auth.Roles.ReportGate.Refuses("SalesByCustomerGroup", "Sales by Customer Group") is { } denied)
        {
            return Result.Failure<IReadOnlyList<SalesByCustomerGroupRowDto>>(denied);
        }

        // The start date comes from the gate, not straight from the request.
        var from = await Auth.Roles.ReportGate.FromAsync(_context, companyId, request.FromDate, cancellationToken);

        var lines = await ReportLineTaxes.SalesAsync(_context, companyId, from, request.ToDate, cancellationToken);

        // Distinct document ids mean groups and costs are loaded once per document, not once per
        // line.
        var documents = lines.Select(l => l.DocumentId).Distinct().ToList();
        var groups = await SalesCustomerGroups.LoadAsync(_context, companyId, documents, cancellationToken);

        // With an empty lookup, GetValueOrDefault yields 0 for every pair, so each row's cost is
        // 0.
        var cost = Auth.Roles.ReportGate.HidesCosts
            ? new Dictionary<(Guid Document, Guid Product), decimal>() // costs hidden: sales only
            : await StockReports.CostOfSalesAsync(_context, companyId, documents, cancellationToken);

        var rows = lines.GroupBy(l => groups.MainOf(l.DocumentId))
            .Select(g =>
            {
                // A group's name, deleted flag and chains are taken from its first line's
                // document.
                var (group, deleted, chains) = groups.Describe(g.Key, g.First().DocumentId);
                return new SalesByCustomerGroupRowDto(
                    g.Key,
                    group,
                    deleted,
                    chains,
                    g.Select(l => l.DocumentId).Distinct().Count(),
                    g.Sum(l => l.Quantity),
                    Math.Round(g.Sum(l => l.Value), 2),
                    Math.Round(g.Sum(l => l.SalesTax), 2),
                    // A document/product pair's cost counts once, however many lines it has.
                    Math.Round(g.Select(l => (l.DocumentId, l.ProductId))
                        .Distinct()
                        .Sum(k => cost.GetValueOrDefault(k)), 2));
            })
            .OrderByDescending(r => r.Sales)
            .ToList();

        // With no sales lines this is still a success, with an empty list.
        return Result.Success<IReadOnlyList<SalesByCustomerGroupRowDto>>(rows);
    }
}
