/*
 * Builds the sales-by-GST-rate report. After the same company and gate checks as the other
 * reports, it loads tax-tagged sales lines and totals them per rate.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;

namespace Lornelor.Application.Features.Reporting;

public sealed class GetSalesByTaxRateQueryHandler(IApplicationDbContext db)
	: IRequestHandler<GetSalesByTaxRateQuery, Result<IReadOnlyList<SalesByTaxRateRowDto>>>
{
	public async Task<Result<IReadOnlyList<SalesByTaxRateRowDto>>> Handle(GetSalesByTaxRateQuery request, CancellationToken ct)
	{
		if (!TenantScope.TryGetCompanyId(out var companyId))
			return TenantScope.MissingCompany<IReadOnlyList<SalesByTaxRateRowDto>>();
		if (ReportGate.Refuses("SalesByTaxRate", "Sales by GST Rate") is {} forbidden)
			return Result.Failure<IReadOnlyList<SalesByTaxRateRowDto>>(forbidden);

		var from = await ReportGate.FromAsync(db, companyId, request.FromDate, ct);
		var tagged = await ReportLineTaxes.SalesAsync(db, companyId, from, request.ToDate, ct);

		// Grouping on the taxed flag and the rate together keeps untaxed lines apart from a taxed
		// 0% rate, and a taxed rate of 17.5 is labelled "17.5%". The invoice count uses distinct
		// document ids, so a document with lines at two rates counts in both rows. Sums are
		// rounded only after they are added up.
		var rows = tagged
			.GroupBy(l => (l.Taxed, l.RatePercent))
			.Select(g => new SalesByTaxRateRowDto(
				g.Key.Taxed ? g.Key.RatePercent == 0m ? "0% (zero-rated / exempt)" : $"{g.Key.RatePercent:0.##}%" : "No tax",
				g.Key.RatePercent,
				g.Select(l => l.DocumentId).Distinct().Count(),
				Math.Round(g.Sum(l => l.Value), 2),
				Math.Round(g.Sum(l => l.SalesTax), 2),
				Math.Round(g.Sum(l => l.FurtherTax), 2)))
			.OrderByDescending(r => r.RatePercent)
			.ThenBy(r => r.Rate)
			.ToList();

		return Result.Success<IReadOnlyList<SalesByTaxRateRowDto>>(rows);
	}
}
