using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// The standard accounts a user has taken out of this client's chart, stored in
/// the company settings as their codes.
/// </summary>
public static class StandardAccountsRemoved
{
    public static async Task<IReadOnlyList<string>> ListAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
        => (await CompanyOptions.LoadAsync(db, companyId, ct)).RemovedStandardAccounts ?? [];

    public static async Task AddAsync(IApplicationDbContext db, Guid companyId, string code, string? userId, CancellationToken ct)
    {
        // Required codes and codes absent from the standard chart are ignored silently.
        if (ChartRules.IsRequired(code) || StandardChartOfAccounts.Find(code) is null) return;   // the mandatory ones stay put

        var company = await db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct);
        if (company is null) return;
        var settings = CompanyOptions.Parse(company.SettingsJson);
        var removed = (settings.RemovedStandardAccounts ?? []).ToList();
        // A code already listed, ignoring case, leaves the settings untouched.
        if (removed.Contains(code, StringComparer.OrdinalIgnoreCase)) return;
        removed.Add(code);
        // Only the entity changes here; nothing is saved in this method.
        company.SetSettings((settings with { RemovedStandardAccounts = removed }).ToJson(), userId);
    }
}
