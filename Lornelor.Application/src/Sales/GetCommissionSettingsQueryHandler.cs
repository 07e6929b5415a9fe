/*
 * Reads the current tenant company's commission settings from its stored company options. If no
 * tenant company is set, it returns the missing-company failure.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Sales;

public sealed class GetCommissionSettingsQueryHandler : IRequestHandler<GetCommissionSettingsQuery, Result<SalesCommissionOptions>>
{
	private readonly IApplicationDbContext _db;

	public GetCommissionSettingsQueryHandler(IApplicationDbContext db)
	{
		_db = db;
	}

	public async Task<Result<SalesCommissionOptions>> Handle(GetCommissionSettingsQuery request, CancellationToken ct)
	{
		// Only the SalesCommission part of the loaded company options goes back to the caller.
		return TenantScope.TryGetCompanyId(out var companyId) ? Result.Success<SalesCommissionOptions>((await CompanyOptions.LoadAsync(_db, companyId, ct)).SalesCommission) : TenantScope.MissingCompany<SalesCommissionOptions>();
	}
}
