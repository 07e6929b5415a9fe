using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Verification;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Auth.Roles;

/// <summary>Rules for who may give people roles and whose role only an administrator may change, and
/// telling the administrators when a role changes. A person's own role is read from <c>BusinessAccess</c>
/// when a client is known, and from <c>Users</c> otherwise.</summary>
public static class TeamRoleRules
{
    /// <summary>Who may give roles to other people. An administrator may always. Anyone else only while
    /// they may manage users and their role carries "Give people roles".</summary>
    public static bool MayGiveRoles(ICurrentUserService user) =>
        user.CurrentRole == UserRole.Admin || (user.HasPermission("CanManageUsers") && user.HasPermission("CanAssignRoles"));

    /// <summary>
    /// Every writable bool on UserPermissions, gathered once. Within checks each by its property
    /// name, so a new flag is tested automatically, but only if that name is what HasPermission
    /// expects.
    /// </summary>
    private static readonly System.Reflection.PropertyInfo[] Flags =
        typeof(UserPermissions).GetProperties()
            .Where(p => p.PropertyType == typeof(bool) && p.CanWrite)
            .ToArray();

    private static UserPermissions Parse(string json)
    {
        // Blank or whitespace text reads as "{}", and malformed JSON gives a fresh UserPermissions
        // instead of throwing, so a bad snapshot reads as default flags.
        try { return System.Text.Json.JsonSerializer.Deserialize<UserPermissions>(string.IsNullOrWhiteSpace(json) ? "{}" : json) ?? new(); }
        catch (System.Text.Json.JsonException) { return new(); }
    }

    /// <summary>What a person holds in one business: the role, the shop role and the permission
    /// snapshot.</summary>
    public sealed record Member(Guid Id, UserRole Role, Guid? ShopRoleId, string Permissions);

    /// <summary>Reads the role a person holds in the given business. With a client known, the owner
    /// reads as Administrator and someone without a <c>BusinessAccess</c> row there reads as nobody;
    /// otherwise the person's own <c>Users</c> columns are read.</summary>
    public static async Task<Member?> MemberAsync(IApplicationDbContext db, Guid companyId, Guid userId, CancellationToken ct)
    {
        // With a client known, BusinessAccess decides. The owner check comes first, so an owner
        // with no access row still reads as Administrator. A deleted user reads as null in both
        // branches.
        if (CurrentCompanyAccessor.ClientId is { } client)
            return await db.Users.AsNoTracking()
                .Where(u => u.Id == userId && !u.IsDeleted)
                .Select(u => new
                {
                    u.IsOwner,
                    Access = db.BusinessAccess.Where(a => a.UserId == u.Id && a.BusinessId == companyId && !a.IsDeleted)
                        .Select(a => new { a.Role, a.ShopRoleId, a.Permissions }).FirstOrDefault()
                })
                .FirstOrDefaultAsync(ct) is not { } row ? null
                : row.IsOwner ? new(userId, UserRole.Admin, null, null!)
                : row.Access is null ? null : new(userId, row.Access.Role, row.Access.ShopRoleId, row.Access.Permissions);

        // Without a client, the user must belong to companyId. Otherwise this is null, and callers
        // then fall back to Of(target).
        return await db.Users.AsNoTracking()
            .Where(u => u.Id == userId && u.CompanyId == companyId && !u.IsDeleted)
            .Select(u => new Member(u.Id, u.Role, u.ShopRoleId, u.Permissions))
            .FirstOrDefaultAsync(ct);
    }

    // Fallback when no row is found: the columns on the loaded user itself.
    private static Member Of(ApplicationUser user) => new(user.Id, user.Role, user.ShopRoleId, user.Permissions);

    /// <summary>The shop role itself, in this business, while it is active and not deleted.</summary>
    private static async Task<ShopRole?> RoleOfAsync(IApplicationDbContext db, Guid companyId, Guid? roleId, CancellationToken ct) =>
        roleId is not { } id ? null
            : await ShopRoleMapping.Mine(db.ShopRoles.AsNoTracking(), companyId)
                .FirstOrDefaultAsync(r => r.Id == id && !r.IsDeleted && r.IsActive, ct);

    private static async Task<UserPermissions> EffectiveAsync(IApplicationDbContext db, Guid companyId, Member member, CancellationToken ct)
    {
        // An active, undeleted shop role of this business replaces the snapshot entirely. Any
        // other shop role id falls back to the stored Permissions.
        var role = await RoleOfAsync(db, companyId, member.ShopRoleId, ct);
        return role is not null ? ShopRolePermissions.From(role.Actions) : Parse(member.Permissions);
    }

    /// <summary>The permissions a person signs in with, by the same rule: their active, undeleted shop
    /// role of this business, else the stored ones.</summary>
    public static async Task<string> PermissionsAsync(IApplicationDbContext db, Guid companyId, EffectiveAccess access, CancellationToken ct) =>
        await RoleOfAsync(db, companyId, access.ShopRoleId, ct) is { } role ? ShopRolePermissions.JsonFrom(role.Actions) : access.Permissions;

    /// <summary>Whether every flag set in <paramref name="asked"/> is one the actor holds, read the same
    /// way the rest of the application reads them (<see cref="ICurrentUserService.HasPermission"/>).</summary>
    private static bool Within(ICurrentUserService actor, UserPermissions asked) =>
        Flags.All(f => !(bool)f.GetValue(asked)! || actor.HasPermission(f.Name));

    /// <summary>May <paramref name="actor"/> move <paramref name="target"/> from one role to another?
    /// Returns a reason why not, or <c>null</c> for yes.</summary>
    public static async Task<string?> DenyTouchAsync(IApplicationDbContext db, ICurrentUserService actor, Guid companyId,
        ApplicationUser target, CancellationToken ct) =>
        await DenyTouchAsync(db, actor, companyId, await MemberAsync(db, companyId, target.Id, ct) ?? Of(target), ct);

    /// <inheritdoc cref="DenyTouchAsync(IApplicationDbContext, ICurrentUserService, Guid, ApplicationUser, CancellationToken)"/>
    public static async Task<string?> DenyTouchAsync(IApplicationDbContext db, ICurrentUserService actor, Guid companyId,
        Member target, CancellationToken ct)
    {
        // An administrator, or the person themselves, is not stopped here.
        if (actor.CurrentRole != UserRole.Admin && actor.UserId != target.Id)
        {
            // Effective permissions count, not just the role column. Anyone whose shop role or
            // snapshot carries CanAssignRoles is protected like an Administrator.
            if (target.Role == UserRole.Admin || (await EffectiveAsync(db, companyId, target, ct)).CanAssignRoles)
                return "Only an Administrator can change an Administrator or someone who gives people roles.";
        }
        return null;
    }

    /// <inheritdoc cref="DenyGiveAsync(IApplicationDbContext, ICurrentUserService, Guid, Member, ShopRole?, CancellationToken)"/>
    public static async Task<string?> DenyGiveAsync(IApplicationDbContext db, ICurrentUserService actor, Guid companyId,
        ApplicationUser target, ShopRole? role, CancellationToken ct) =>
        await DenyGiveAsync(db, actor, companyId, await MemberAsync(db, companyId, target.Id, ct) ?? Of(target), role, ct);

    /// <summary>Whether someone may be given this role just now: the same test as <see cref="DenyTouchAsync(IApplicationDbContext, ICurrentUserService, Guid, ApplicationUser, CancellationToken)"/>,
    /// and then the rules about the role itself.</summary>
    public static async Task<string?> DenyGiveAsync(IApplicationDbContext db, ICurrentUserService actor, Guid companyId,
        Member target, ShopRole? role, CancellationToken ct)
    {
        // Checked first, so an Administrator also skips the own-role rule below.
        if (actor.CurrentRole == UserRole.Admin) return null;
        if (!MayGiveRoles(actor))
            return "Only the business's owner (an Administrator), or someone whose role has \"Give people roles\", can give people roles.";
        // An actor with no user id is refused the same way as someone changing their own role.
        if (actor.UserId is not { } me || me == target.Id) return "You can't change your own role. Ask an Administrator.";

        // The actor here is neither an Administrator nor the target, so this only applies the
        // target test.
        var touch = await DenyTouchAsync(db, actor, companyId, target, ct);
        if (touch is not null) return touch;

        // The person being changed must not already hold more than the giver.
        if (!Within(actor, await EffectiveAsync(db, companyId, target, ct)))
            return "This person has access you don't have, so only an Administrator can change their role.";

        // The role given is never broader than the person giving it. Without a shop role the person's
        // own snapshot is measured; with one, what that role does now.
        var asked = role is null ? Parse(target.Permissions) : ShopRolePermissions.From(role.Actions);
        // Tested on its own: even a giver who holds CanAssignRoles cannot hand it on.
        if (asked.CanAssignRoles)
            return "Only an Administrator can make someone who gives people roles.";
        if (!Within(actor, asked))
            return "That role can do things you can't, so only an Administrator can give it.";

        // A giver whose own shop role is narrowed can only give screens they have themselves, and only a
        // role with exactly the same limits.
        var current = await MemberAsync(db, companyId, me, ct);
        // If the giver's own membership can't be read, there is no shop role, and the screen and
        // limit checks are skipped.
        var from = await RoleOfAsync(db, companyId, current?.ShopRoleId, ct);
        if (from is not null)
        {
            var screens = from.Menus.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The comparison ignores case, and "dashboard" never counts as an extra screen.
            // Removing the shop role (role null) passes this check.
            if (role is not null && role.Menus.Any(m => m != "dashboard" && !screens.Contains(m)))
                return "That role opens screens you don't have, so only an Administrator can give it.";
            // Both sides are compared after a round trip through RoleLimits, so differences in the
            // stored JSON text don't matter. A giver with any limits can only give a role with
            // identical limits, and can never clear the shop role.
            var limits = RoleLimits.FromJson(from.LimitsJson).ToJson();
            if (limits != RoleLimits.None.ToJson() && (role is null || RoleLimits.FromJson(role.LimitsJson).ToJson() != limits))
                return "Your role is limited (customers, suppliers, reports or dates), so only an Administrator can give a role without the same limits.";
        }
        return null;
    }

    /// <summary>Tells the business's administrators and its owner that someone was given, or had taken,
    /// a role. Nothing is sent when an administrator made the change.</summary>
    public static async Task TellAdministratorsAsync(IApplicationDbContext db, Notifier? notifier, ICurrentUserService actor,
        Guid companyId, string what, CancellationToken ct)
    {
        // Without a notifier, nothing is sent or saved.
        if (notifier is null || actor.CurrentRole == UserRole.Admin) return;
        var by = actor.UserId?.ToString() ?? actor.Username;
        // Support accounts and inactive people are left out. The role is the one held in this
        // business, and the owner counts as an Administrator there.
        var administrators = (await AccountAccess.PeopleInAsync(db, companyId, ct))
            .Where(u => u.Role == UserRole.Admin).Select(u => u.Id).ToList();
        foreach (var id in administrators)
            await notifier.NotifyAsync(companyId, id,
                "Role changed", $"{actor.FullName ?? actor.Username}: {what}.", nav: "users", by: by, ct: ct);
        if (administrators.Count > 0) await db.SaveChangesAsync(ct);
        await db.SaveChangesAsync(by, ct);
    }
}
