using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Distribution;

/// <summary>The sales &amp; distribution switch, once per handler.</summary>
internal static class DistributionGuard
{
    /// <summary>
    /// The user's Guid as text, or the username when there is none.
    /// </summary>
    public static string UserId(ICurrentUserService user) => user.UserId?.ToString() ?? user.Username;

    /// <summary>
    /// Null while the module and the asked-for part are in use; a sentence to show the user while either is switched off.
    /// </summary>
    public static async Task<string?> OffAsync(
        IApplicationDbContext db, Guid companyId, Func<FeatureOptions, bool> part, string what, CancellationToken ct)
    {
        // Loads the company's full options on every call.
        var features = (await CompanyOptions.LoadAsync(db, companyId, ct)).Features;
        // Both the module switch and the part's own switch must be on; part is only called when
        // the module is on.
        return features.Distribution && part(features)
            ? null
            : $"{what} is switched off. Switch it on in Company Settings › Distribution.";
    }
}
