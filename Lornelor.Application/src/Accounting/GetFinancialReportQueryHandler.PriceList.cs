/*
 * Builds a price-list report from the company's active, non-deleted products, grouped by item
 * group. Products are loaded once, then grouped and sorted in memory into a heading row per group
 * followed by one row per product. The date only appears in the subtitle and does not filter
 * products.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Parties;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using DomainProduct = Lornelor.Domain.Entities.Product;

namespace Lornelor.Application.Features.Accounting;

public sealed partial class GetFinancialReportQueryHandler : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
    /// <summary>Catalogue price-list listing: item code, name, item group, unit of measure, and
    /// its sale price and retail (MRP) price.</summary>
    private async Task<Result<ReportTable>> BuildPriceListAsync(Guid companyId, DateTime to, CancellationToken ct)
    {
        // Only the displayed fields are projected, and AsNoTracking keeps the loaded rows out of
        // change tracking.
        var products = await _context.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.IsActive)
            .Select(p => new
            {
                p.Code,
                p.Name,
                p.ItemGroup,
                p.UnitOfMeasure,
                p.SalePrice,
                p.RetailPrice,
            })
            .ToListAsync(ct);

        var rows = new List<ReportRow>();
        // Blank or whitespace groups merge into "(No group)", and ordering by the boolean puts
        // that bucket last because false sorts before true. The other groups follow
        // case-insensitive order.
        foreach (var group in products
            .GroupBy(p => string.IsNullOrWhiteSpace(p.ItemGroup) ? "(No group)" : p.ItemGroup!.Trim())
            .OrderBy(g => g.Key == "(No group)")
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            // The heading row gets a two-element array of nulls, so it lines up with the two value
            // columns without showing amounts.
            rows.Add(new ReportRow(null, group.Key, 0, ReportRowStyle.Heading, Values: new decimal?[2]));
            // A retail price of 0 becomes null, which leaves that cell empty instead of showing 0.
            foreach (var p in group.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                rows.Add(new ReportRow(p.Code, p.Name, 1, ReportRowStyle.Normal,
                    Values: new decimal?[] { p.SalePrice, p.RetailPrice != 0 ? p.RetailPrice : null },
                    Unit: p.UnitOfMeasure));
        }

        return Result.Success(new ReportTable(
            FinancialReportKind.PriceList, "Price List", $"As on {to:dd MMM yyyy}",
            new[] { "Sale price", "Retail (MRP)" }, rows, ShowControls: true, UnitHeader: "Unit"));
    }
}
