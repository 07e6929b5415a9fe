using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Shared.Contracts;

namespace Lornelor.Application.Features.Auth;

/// <summary>Which businesses a person may work in, and how welcomely. Works whether or not they belong
/// to a group: when <c>ClientId</c> is null the single business they belong to is the only answer.</summary>
public static class AccountAccess
{
    public const string NoBusinessMessage =
        "You don't have access to any business in this group yet. Ask the group's owner to give you access.";

    public const string NotThisBusinessMessage =
        "You don't have access to this business. Ask the group's owner to give you access.";

    /// <summary>A person as they stand in one business: their role there and whether they own it.</summary>
    public sealed record PersonInBusiness(
        Guid Id,
        string Username,
        string FullName,
        string? Email,
        string? Designation,
        UserRole Role,
        Guid? ShopRoleId,
        bool IsOwner);

    // The owner's access. Built from nothing because the owner's access is total — there is no grant
    // row for it to come from
    public static readonly EffectiveAccess Owner = new(
        UserRole.Owner,
        UserPermissions.GetDefaultPermissions(UserRole.Owner),
        null,
        "{}"
    );

    // A group member cut off for failing to pay is offered none of the group's businesses
    public static async Task<List<BusinessOption>> BusinessesAsync(
        IApplicationDbContext db,
        ApplicationUser user,
        CancellationToken ct
    )
    {
        // An ungrouped user returns here before the paid-access check, so only group members are
        // ever cut off by AccessEnded. They get their own business with no group name.
        if (user.ClientId is not { } clientId)
            return await db
                .Companies.AsNoTracking()
                .Where(c => c.Id == user.CompanyId && !c.IsDeleted)
                .Select(c => new BusinessOption(c.Id, c.Name, c.Code, null))
                .ToListAsync(ct);

        // Returns an empty list rather than an error, so the caller can show AccessEndedMessage.
        if (user.AccessEnded(DateTime.UtcNow))
            return [];

        // Read once and stamped on every option. It stays null if the group row is missing.
        var group = await db
            .Clients.AsNoTracking()
            .Where(c => c.Id == clientId)
            .Select(c => c.Name)
            .FirstOrDefaultAsync(ct);

        var businesses = db.Companies.AsNoTracking().Where(c => c.ClientId == clientId && !c.IsDeleted);

        // Owners see every undeleted business in the group without needing any grant row.
        if (!user.IsOwner)
        {
            var userId = user.Id;
            // A grant that is inactive or soft-deleted hides the business just as if it did not
            // exist.
            businesses = businesses.Where(c =>
                db.BusinessAccess.Any(a =>
                    a.UserId == userId && a.BusinessId == c.Id && a.IsActive && !a.IsDeleted
                )
            );
        }

        // Sorting by name matters beyond display: DefaultBusinessAsync falls back to choices[0],
        // which is then the alphabetically first business.
        return await businesses
            .OrderBy(c => c.Name)
            .Select(c => new BusinessOption(c.Id, c.Name, c.Code, group))
            .ToListAsync(ct);
    }

    /// <summary>Why a user cut off for failing to pay is shown nothing — said to them, not left to
    /// look like suspension or a ban</summary>
    public static string AccessEndedMessage(DateTime lastDay) =>
        $"Your access ended after {lastDay:dd MMM yyyy}. Ask the business's owner if you still need it.";

    /// <summary>What a person may do in a business. null when they have no way in at all.</summary>
    public static async Task<EffectiveAccess?> InBusinessAsync(
        IApplicationDbContext db,
        ApplicationUser user,
        Guid businessId,
        CancellationToken ct
    )
    {
        // Ungrouped users can open only their own CompanyId. Their role and permissions come from
        // the user row, and the paid-access check below never applies to them.
        if (user.ClientId is not { } clientId)
            return user.CompanyId == businessId
                ? new EffectiveAccess(user.Role, user.Permissions, user.ShopRoleId, "{}")
                : null;

        // A user cut off for failing to pay gets nothing through
        if (user.AccessEnded(DateTime.UtcNow))
            return null;

        // This check runs before the owner shortcut, so an owner is never handed full access to a
        // business outside their own group or to a deleted one.
        if (
            !await db
                .Companies.AsNoTracking()
                .AnyAsync(c => c.Id == businessId && c.ClientId == clientId && !c.IsDeleted, ct)
        )
            return null;
        if (user.IsOwner)
            return Owner;

        var userId = user.Id;
        // A grouped non-owner with no active, undeleted grant for this business gets null, the
        // same as having no way in.
        return await db
            .BusinessAccess.AsNoTracking()
            .Where(a => a.UserId == userId && a.BusinessId == businessId && a.IsActive && !a.IsDeleted)
            .Select(a => new EffectiveAccess(a.Role, a.Permissions, a.ShopRoleId, a.PartyLimitsJson))
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>A business's own people: those of an ungrouped business, and the group's members who
    /// own the group or hold an active grant to this business.</summary>
    public static IQueryable<ApplicationUser> PeopleOf(IApplicationDbContext db, Guid companyId) =>
        db.Users.Where(u =>
            !u.IsDeleted
            && u.MergedIntoId == null
            && (
                (
                    u.ClientId == null
                    && u.CompanyId == companyId
                    && !db
                        .Companies.Where(c => c.Id == companyId)
                        .Any(c => c.ClientId != null && c.ClientId != u.ClientId)
                )
                || (
                    u.ClientId != null
                    && db.Companies.Any(c =>
                        c.Id == companyId && c.ClientId == u.ClientId && !c.IsDeleted
                    )
                    && (
                        u.IsOwner
                        || db.BusinessAccess.Any(a =>
                            a.UserId == u.Id && a.BusinessId == companyId && a.IsActive && !a.IsDeleted
                        )
                    )
                )
            )
        );

    /// <summary>
    /// Grouped non-owners take their role from the grant row, falling back to the user row's role
    /// when no grant is found, and take their shop role only from the grant. PeopleOf has already
    /// required an active grant for them, so the grant subquery needs no IsActive filter.
    /// </summary>
    public static async Task<List<PersonInBusiness>> PeopleInAsync(
        IApplicationDbContext db,
        Guid companyId,
        CancellationToken ct
    ) =>
        (
            await PeopleOf(db, companyId)
                .AsNoTracking()
                .Where(u => u.IsActive && !u.IsLornelorSupport)
                .Select(u => new
                {
                    u.Id,
                    u.Username,
                    u.FullName,
                    u.Email,
                    u.Designation,
                    u.Role,
                    u.ShopRoleId,
                    u.ClientId,
                    u.IsOwner,
                    Access = db
                        .BusinessAccess.Where(a =>
                            a.UserId == u.Id && a.BusinessId == companyId && !a.IsDeleted
                        )
                        .Select(a => new { a.Role, a.ShopRoleId })
                        .FirstOrDefault(),
                })
                .ToListAsync(ct)
        )
            .Select(r =>
                r.ClientId != null && !r.IsOwner
                    ? new PersonInBusiness(
                        r.Id,
                        r.Username,
                        r.FullName,
                        r.Email,
                        r.Designation,
                        r.Access?.Role ?? r.Role,
                        r.Access?.ShopRoleId,
                        false
                    )
                    // An owner is the owner wherever they appear — no grant row to take a role from
                    : r.ClientId != null
                        ? new PersonInBusiness(
                            r.Id,
                            r.Username,
                            r.FullName,
                            r.Email,
                            r.Designation,
                            UserRole.Owner,
                            null,
                            true
                        )
                    // ungrouped people keep the role on the row itself
                    : new PersonInBusiness(
                        r.Id,
                        r.Username,
                        r.FullName,
                        r.Email,
                        r.Designation,
                        r.Role,
                        r.ShopRoleId,
                        false
                    )
            )
            .ToList();

    // An audit row and a code-generation notification carry their writer's Guid with no join at all.
    // Only someone who has already authenticated can read those — the support team's token counts, but
    // support may already read a group's merges (admin/trail.cs), so nothing is withheld from them
    public static IQueryable<ApplicationUser> NamesFor(IQueryable<ApplicationUser> users, IApplicationDbContext db, Guid companyId) =>
        users.Where(u =>
            u.CompanyId == companyId
            || (
                u.ClientId != null
                && db.Companies.Any(c =>
                    c.Id == companyId && !c.IsDeleted && c.ClientId == u.ClientId
                )
            )
        );

    /// <summary>Where someone who signs in to everything with no favourite goes: the business they were
    /// last seen in if it is one of these, otherwise the first of the choices.</summary>
    public static async Task<Guid?> DefaultBusinessAsync(
        IApplicationDbContext db,
        Guid userId,
        IReadOnlyList<BusinessOption> choices,
        CancellationToken ct
    )
    {
        // No choices means no default, and the session table is never queried.
        if (choices.Count == 0)
            return null;
        // A plain list of ids, so that Contains can be translated into the SQL query.
        var ids = choices.Select(c => c.Id).ToList();
        // Only sessions in businesses still on offer count, so a business whose grant was
        // withdrawn is never reopened by default. With no such session the first choice wins.
        return await db
                .SignInSessions.AsNoTracking()
                .Where(s => s.UserId == userId && ids.Contains(s.CompanyId))
                .OrderByDescending(s => s.LastSeenUtc)
                .Select(s => (Guid?)s.CompanyId)
                .FirstOrDefaultAsync(ct) ?? choices[0].Id;
    }
}
