using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Shared.Contracts;

namespace Lornelor.Application.Features.Auth;

/// <summary>
/// The accounts which share an email with one person, and their businesses
/// tried as one.
///
/// With <see cref="ApplicationUser.SignsInWithEmail"/> off only the account
/// itself is used, so each person reaches their own businesses alone.
/// </summary>
public static class EmailFamily
{
    /// <summary>
    /// The account a link hangs off of.
    /// </summary>
    public static Guid RootId(ApplicationUser user) => user.LinkedToId ?? user.Id;

    /// <summary>
    /// Every live account linked to the same root as this one: the root first,
    /// then the rest by age. LORNELOR support's account is never included.
    /// </summary>
    public static async Task<List<ApplicationUser>> PeopleAsync(IApplicationDbContext db, ApplicationUser user, CancellationToken ct)
    {
        // A linked account points at its root. The root's LinkedToId is null, so it is its own
        // root.
        var root = RootId(user);
        var everyone = await db.Users.AsNoTracking()
            .Where(u => (u.Id == root || u.LinkedToId == root) && !u.IsDeleted && u.MergedIntoId == null && !u.IsLornelorSupport)
            .ToListAsync(ct);

        // False sorts before true, so the root comes first, then the rest oldest first. If the
        // root is deleted or merged, everyone is ordered by age alone.
        return everyone.OrderBy(u => u.Id != root).ThenBy(u => u.CreatedOn).ToList();
    }

    /// <summary>
    /// Every company on offer for this email, each with the account it is
    /// reached through, each company once.
    /// </summary>
    public static async Task<List<(BusinessOption Business, ApplicationUser Account)>> BusinessesAsync(
        IApplicationDbContext db, ApplicationUser user, CancellationToken ct)
    {
        var offered = new List<(BusinessOption Business, ApplicationUser Account)>();

        // With email sign-in off, only this account's own companies are offered.
        var people = user.SignsInWithEmail ? await PeopleAsync(db, user, ct) : new List<ApplicationUser> { user };
        // Inactive accounts are skipped, but the one asking always counts, even if it is inactive.
        foreach (var person in people.Where(p => p.IsActive || p.Id == user.Id))
        {
            foreach (var business in await AccountAccess.BusinessesAsync(db, person, ct))
            {
                // The first account to reach a company keeps it. Given the order above, that is
                // the root or the oldest account.
                if (offered.All(b => b.Business.Id != business.Id))
                {
                    offered.Add((business, person));
                }
            }
        }

        return offered;
    }
}
