/*
 * Produces a two-year property, plant and equipment table for one company. It reads each live
 * asset's group, rate and useful life once, passes the same values to AssetBlockAsync for the
 * current year and for the year before, then lays out the current block ahead of the prior one,
 * each under a dated heading.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Builds the fixed asset schedule (property, plant and equipment) for the year and the year before.
/// </summary>
public sealed partial class GetFinancialReportQueryHandler
{
    private async Task<ReportTable> FixedAssetScheduleAsync(Guid companyId, DateTime from, DateTime to, CancellationToken ct)
    {
        // Only group, rate and useful life are read, and soft-deleted assets are left out.
        var rates = await _context.FixedAssets.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .Select(a => new { a.Group, a.RatePercent, a.UsefulLifeYears })
            .ToListAsync(ct);

        var rows = new List<ReportRow>();
        var (priorFrom, priorTo) = YearBefore(from, to);

        var prior = await AssetBlockAsync(companyId, priorFrom, priorTo, rates.Select(r => (r.Group, r.RatePercent, r.UsefulLifeYears)).ToList(), ct);
        var current = await AssetBlockAsync(companyId, from, to, rates.Select(r => (r.Group, r.RatePercent, r.UsefulLifeYears)).ToList(), ct);

        // Heading rows carry ten empty cells, one for each of the ten column headers below, so
        // they line up with the data rows.
        rows.Add(new ReportRow(null, $"Year ended {to:dd MMMM yyyy}", 0, ReportRowStyle.Heading, new decimal?[10]));
        rows.AddRange(current);

        rows.Add(new ReportRow(null, $"Year ended {priorTo:dd MMMM yyyy}", 0, ReportRowStyle.Heading, new decimal?[10]));
        rows.AddRange(prior);

        return new ReportTable(
            FinancialReportKind.FixedAssetSchedule,
            "Property, Plant and Equipment",
            $"For the period ended {to:dd MMMM yyyy}",
            new[] { "Cost, opening", "Additions", "Disposals", "Cost, closing", "Rate %", "Depreciation, opening", "Charge", "On disposals", "Depreciation, closing", "Book value" },
            rows,
            "From the books, so it agrees with the balance sheet. The rate shows when every asset in the class has the same one.");
    }
}
