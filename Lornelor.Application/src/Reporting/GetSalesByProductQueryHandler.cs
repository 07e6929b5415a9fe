/*
 * Builds the sales-by-product report for the current company. After the tenant and permission
 * checks, it loads taxed sales lines for the date range and narrows them by item group, brand,
 * warehouse and main customer, each filter taking the previous one's output. Cost of sales is then
 * fetched only for the surviving documents, and the lines collapse into one row per product.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth;
using Roles = Lornelor.Application.Features.Auth.Roles;

namespace Lornelor.Application.Features.Reporting;

public sealed class GetSalesByProductQueryHandler : IRequestHandler<GetSalesByProductQuery, Result<IReadOnlyList<SalesByProductRowDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetSalesByProductQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<IReadOnlyList<SalesByProductRowDto>>> Handle(GetSalesByProductQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<IReadOnlyList<SalesByProductRowDto>>();
        }

        // A non-null refusal from the report gate ends the request as a failure carrying that
        // refusal.
        if (Roles.ReportGate.Refuses("SalesByProduct", "Sales by Product") is { } refusal)
        {
            return Result.Failure<IReadOnlyList<SalesByProductRowDto>>(refusal);
        }

        // The start date comes from the gate rather than straight from the request.
        var fromDate = await Roles.ReportGate.FromAsync(_context, companyId, request.FromDate, cancellationToken);
        var lines = await ReportLineTaxes.SalesAsync(_context, companyId, fromDate, request.ToDate, cancellationToken);

        if (request.ItemGroup is { } group)
        {
            // The literal "(No group)" selects products whose group is null, empty or whitespace.
            var noGroup = group == "(No group)";
            // Groups are matched in memory after trimming and case-sensitively: "Tools" matches "
            // Tools " but not "tools".
            var inGroup = (await _context.Products.AsNoTracking()
                    .Where(p => p.CompanyId == companyId)
                    .Select(p => new { p.Id, p.ItemGroup })
                    .ToListAsync(cancellationToken))
                .Where(p => noGroup ? string.IsNullOrWhiteSpace(p.ItemGroup) : string.Equals(p.ItemGroup?.Trim(), group, StringComparison.Ordinal))
                .Select(p => p.Id)
                .ToHashSet();

            lines = lines.Where(l => inGroup.Contains(l.ProductId)).ToList();
        }

        lines = await ItemReportFilters.OfBrandAsync(_context, companyId, lines, request.BrandId, cancellationToken);
        lines = await ItemReportFilters.InWarehouseAsync(_context, companyId, lines, request.WarehouseId, cancellationToken);

        if (request.MainCustomerId is { } mainCustomer)
        {
            var groups = await SalesCustomerGroups.LoadAsync(_context, companyId, lines.Select(l => l.DocumentId).Distinct().ToList(), cancellationToken);
            lines = lines.Where(l => groups.MainOf(l.DocumentId) == mainCustomer).ToList();
        }

        // When costs are hidden, the empty map makes every row's cost zero.
        var cost = Roles.ReportGate.HidesCosts
            ? new Dictionary<(Guid, Guid), decimal>()
            : await StockReports.CostOfSalesAsync(_context, companyId, lines.Select(l => l.DocumentId).Distinct().ToList(), cancellationToken);

        // Quantity is summed unrounded, while sales, tax and cost are rounded to two places after
        // summing. Cost is counted once per distinct document, so two lines of one product on one
        // invoice add that document's cost once. Rows are ordered by sales, largest first.
        var rows = lines
            .GroupBy(l => new { l.ProductId, l.ProductCode, l.ProductName })
            .Select(g => new SalesByProductRowDto(
                g.Key.ProductId,
                g.Key.ProductCode,
                g.Key.ProductName,
                g.Sum(l => l.Quantity),
                Math.Round(g.Sum(l => l.Value), 2),
                Math.Round(g.Sum(l => l.SalesTax), 2),
                Math.Round(g.Select(l => l.DocumentId).Distinct().Sum(d => cost.GetValueOrDefault((d, g.Key.ProductId))), 2)))
            .OrderByDescending(r => r.Sales)
            .ToList();

        return Result.Success<IReadOnlyList<SalesByProductRowDto>>(rows);
    }
}
