/*
 * Builds the sales-by-brand report for the current company. It checks the tenant and the report
 * gate, then loads sales lines for the date range and narrows them by warehouse. Lines are grouped
 * by their product's brand, and quantity, value, tax and cost of sales are summed per group. Rows
 * are sorted by sales, highest first.
 */
namespace Lornelor.Application.Features.Reporting;

using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

/// <summary>
/// Sales by brand; lines of products without a brand group under a named remainder.
/// </summary>
public sealed class GetSalesByBrandQueryHandler : IRequestHandler<GetSalesByBrandQuery, Result<IReadOnlyList<SalesByBrandRowDto>>>
{
    private IApplicationDbContext _db;

    public GetSalesByBrandQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<Result<IReadOnlyList<SalesByBrandRowDto>>> Handle(GetSalesByBrandQuery request, CancellationToken ct)
    {
        // Without a company in scope it returns at once and queries nothing.
        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<IReadOnlyList<SalesByBrandRowDto>>();
        }

        // A non-null string means the gate refuses this report, and that text becomes the failure
        // message.
        string? refusal = Lornelor.Application.Features.Auth.Roles.ReportGate.Refuses("SalesByBrand", "Sales by Brand");
        if (refusal is not null)
        {
            return Result.Failure<IReadOnlyList<SalesByBrandRowDto>>(refusal);
        }

        // The start date comes from the gate rather than straight from request.FromDate.
        DateTime? from = await Lornelor.Application.Features.Auth.Roles.ReportGate.FromAsync(_db, companyId, request.FromDate, ct);

        var lines = await ReportLineTaxes.SalesAsync(_db, companyId, from, request.ToDate, ct);
        lines = await ItemReportFilters.InWarehouseAsync(_db, companyId, lines, request.WarehouseId, ct);
        // Unbranded products map to Guid.Empty, and GetValueOrDefault gives unknown products the
        // same key, so both land in one group.
        var brandOf = await _db.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId)
            .Select(p => new { p.Id, p.BrandId })
            .ToDictionaryAsync(p => p.Id, p => p.BrandId ?? Guid.Empty, ct);
        // A brand id missing here also shows as "(No brand)".
        var names = await _db.Brands.AsNoTracking()
            .Where(b => b.CompanyId == companyId)
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        // What those sales COST by themselves, so the report can show a gross margin
        // instead of leaving the user to subtract one from the other by hand.
        var cost = Lornelor.Application.Features.Auth.Roles.ReportGate.HidesCosts
            ? new Dictionary<(Guid Document, Guid Product), decimal>()
            : await StockReports.CostOfSalesAsync(
                _db, companyId, lines.Select(l => l.DocumentId).Distinct().ToList(), ct);

        // Cost sums distinct (document, product) pairs, so two lines of product P on document D
        // add P's cost once. When costs are hidden, the dictionary is empty and cost is 0.
        return Result.Success<IReadOnlyList<SalesByBrandRowDto>>(lines
            .GroupBy(l => brandOf.GetValueOrDefault(l.ProductId))
            .Select(g => new SalesByBrandRowDto(
                g.Key,
                g.Key == Guid.Empty
                    ? "(No brand)"
                    : names.GetValueOrDefault(g.Key, "(No brand)"),
                g.Select(l => l.ProductId).Distinct().Count(),
                g.Sum(l => l.Quantity),
                Math.Round(g.Sum(l => l.Value), 2),
                Math.Round(g.Sum(l => l.SalesTax), 2),
                Math.Round(g.Select(l => (l.DocumentId, l.ProductId)).Distinct().Sum(k => cost.GetValueOrDefault(k)), 2)))
            .OrderByDescending(r => r.Sales)
            .ToList());
    }
}
