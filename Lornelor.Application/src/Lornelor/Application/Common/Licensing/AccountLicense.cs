using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Entities.Admin;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Common.Licensing;

/// <summary>Totals read live from the license server.</summary>
/// <param name="AnyAnswered">Whether at least one key was read live (else <see cref="Offline"/>).</param>
/// <param name="Failed">Whether some key couldn't be read (incomplete, but not nothing).</param>
public sealed record AccountLicenseTotals(
    bool AnyAnswered,
    int Businesses,
    int Users,
    bool Offline,
    bool Failed,
    string? Notice);

public static class AccountLicense
{
    /// <summary>
    /// The account's allowance, summed, read live from the license server. An account
    /// can be licensed at several keys at once (a key per business it runs); one number
    /// for that means nothing.
    /// </summary>
    public static async Task<AccountLicenseTotals> TotalsAsync(
        IApplicationDbContext db, ILicenseAccounts licenses, Guid clientId, CancellationToken ct)
    {
        // Global query filters are switched off here, so the soft-delete check is repeated by
        // hand; only ClientId scopes the rows.
        var domainKeys = await db.ClientLicenses.IgnoreQueryFilters().AsNoTracking()
            .Where(l => l.ClientId == clientId && !l.IsDeleted)
            .Select(l => l.Key).ToListAsync(ct);
        var businessKeys = await db.Companies.IgnoreQueryFilters().AsNoTracking()
            .Where(c => c.ClientId == clientId && !c.IsDeleted && c.LicenseKey != null)
            .Select(c => c.LicenseKey!).ToListAsync(ct);

        // Trimmed and uppercased before Distinct, so a key held both by the account and by one of
        // its businesses is checked and counted once.
        var keys = domainKeys.Concat(businessKeys)
            .Select(k => k.Trim().ToUpperInvariant()).Distinct().ToList();
        // No keys means nothing answered, nothing failed and not Offline: zero shops and zero
        // users.
        if (keys.Count == 0) return new(false, 0, 0, false, false, null);

        var businesses = 0;
        var users = 0;
        var answered = false;
        var failed = false;
        var notices = new List<string>();
        foreach (var key in keys)
        {
            var answer = await licenses.CheckAsync(key, ct);
            if (answer.IsSuccess)
            {
                answered = true;
                // Allowances add across keys: 3 shops and 5 users plus 2 shops and 4 users gives 5
                // and 9.
                businesses += answer.Value.Shops;
                users += answer.Value.Users;
                if (answer.Value.Notice is { Length: > 0 } notice) notices.Add(notice);
            }
            // The server works from its own list: a key it doesn't recognise is not
            // one it issued, which is not the same as "couldn't reach the server".
            else if (answer.Error != LicenseAccount.NotIssued) failed = true;
        }
        // Offline is set only when no key answered and every failure was NotIssued. Repeated
        // notices are joined once each, separated by a space.
        return new(answered, businesses, users, !answered && !failed, failed,
            notices.Count == 0 ? null : string.Join(" ", notices.Distinct()));
    }
}
