/*
 * Validates and stores commission settings for the current tenant company. It checks the caller's
 * permission and the tenant, then rejects percents outside 0–100 and salesmen listed twice. It
 * then rewrites only the SalesCommission part of the company's parsed settings and saves it. The
 * change is credited to the user id, or to the username when there is no id.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Sales;

public sealed class SaveCommissionSettingsCommandHandler : IRequestHandler<SaveCommissionSettingsCommand, Result>
{
	private readonly IApplicationDbContext _db;

	private readonly ICurrentUserService _currentUser;

	public SaveCommissionSettingsCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
	{
		_db = db;
		_currentUser = currentUser;
	}

	public async Task<Result> Handle(SaveCommissionSettingsCommand request, CancellationToken ct)
	{
		if (PermissionGuard.Deny(_currentUser, "CanManageCompany", "set commission") is string denial)
		{
			return Result.Failure(denial);
		}
		if (!TenantScope.TryGetCompanyId(out var companyId))
		{
			return TenantScope.MissingCompany();
		}
		SalesCommissionOptions opts = request.Options;
		// A null Salesmen list counts as empty here and in the checks below, so it passes
		// validation.
		if ((opts.Salesmen ?? new List<SalesmanRule>()).Any((SalesmanRule s) => s.Percent < 0m || s.Percent > 100m))
		{
			return Result.Failure("Commission is 0 to 100 percent.");
		}
		// Two rules with the same EmployeeId reject the whole save.
		if ((opts.Salesmen ?? new List<SalesmanRule>()).GroupBy((SalesmanRule s) => s.EmployeeId).Any((IGrouping<Guid, SalesmanRule> g) => g.Count() > 1))
		{
			return Result.Failure("A salesman is listed twice.");
		}
		HashSet<Guid> salesmen = (opts.Salesmen ?? new List<SalesmanRule>()).Select((SalesmanRule s) => s.EmployeeId).ToHashSet();
		var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct);
		if (company == null)
		{
			return Result.Failure("No active company.");
		}
		CompanyOptions current = CompanyOptions.Parse(company.SettingsJson);
		// The with-copy keeps every other company option. Customer assignments whose salesman is
		// not in Salesmen are dropped, so a customer mapped to a removed salesman loses its
		// mapping.
		company.SetSettings((current with
		{
			SalesCommission = new SalesCommissionOptions
			{
				Salesmen = opts.Salesmen,
				CustomerSalesman = (opts.CustomerSalesman ?? new Dictionary<Guid, Guid>()).Where((KeyValuePair<Guid, Guid> kv) => salesmen.Contains(kv.Value)).ToDictionary((KeyValuePair<Guid, Guid> kv) => kv.Key, (KeyValuePair<Guid, Guid> kv) => kv.Value)
			}
		}).ToJson(), _currentUser.UserId?.ToString() ?? _currentUser.Username);
		await _db.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, ct);
		return Result.Success();
	}
}
