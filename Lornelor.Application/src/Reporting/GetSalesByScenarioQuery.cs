/*
 * Serves the sales and purchases breakdowns by FBR scenario through two MediatR handlers that
 * follow the same steps: resolve the company, check the report gate, settle the start date, load
 * tax-tagged lines and group them with ReportLineTaxes.ByScenario. The two handlers differ only in
 * their gate keys and in whether they load sales or purchase lines.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;

namespace Lornelor.Application.Features.Reporting;

public sealed class GetSalesByScenarioQueryHandler(IApplicationDbContext db)
	: IRequestHandler<GetSalesByScenarioQuery, Result<IReadOnlyList<ByScenarioRowDto>>>
{
	public async Task<Result<IReadOnlyList<ByScenarioRowDto>>> Handle(GetSalesByScenarioQuery request, CancellationToken ct)
	{
		// Returns before any database work when no company is in scope, so every later query has a
		// company id to filter on.
		if (!TenantScope.TryGetCompanyId(out var companyId))
			return TenantScope.MissingCompany<IReadOnlyList<ByScenarioRowDto>>();
		// A non-null result from Refuses is the refusal error, and it is returned as the failure.
		if (ReportGate.Refuses("SalesByScenario", "Sales by FBR Scenario") is {} forbidden)
			return Result.Failure<IReadOnlyList<ByScenarioRowDto>>(forbidden);

		var from = await ReportGate.FromAsync(db, companyId, request.FromDate, ct);
		var lines = await ReportLineTaxes.SalesAsync(db, companyId, from, request.ToDate, ct);
		return Result.Success(ReportLineTaxes.ByScenario(lines));
	}
}

public sealed class GetPurchasesByScenarioQueryHandler(IApplicationDbContext db)
	: IRequestHandler<GetPurchasesByScenarioQuery, Result<IReadOnlyList<ByScenarioRowDto>>>
{
	public async Task<Result<IReadOnlyList<ByScenarioRowDto>>> Handle(GetPurchasesByScenarioQuery request, CancellationToken ct)
	{
		if (!TenantScope.TryGetCompanyId(out var companyId))
			return TenantScope.MissingCompany<IReadOnlyList<ByScenarioRowDto>>();
		if (ReportGate.Refuses("PurchasesByScenario", "Purchases by FBR Scenario") is {} forbidden)
			return Result.Failure<IReadOnlyList<ByScenarioRowDto>>(forbidden);

		var from = await ReportGate.FromAsync(db, companyId, request.FromDate, ct);
		// The grouping matches the sales handler; only the source lines differ.
		var lines = await ReportLineTaxes.PurchasesAsync(db, companyId, from, request.ToDate, ct);
		return Result.Success(ReportLineTaxes.ByScenario(lines));
	}
}
