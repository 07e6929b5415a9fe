using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth.Roles;

/// <summary>
/// Hands a business's role over - or takes it away again when its role is cleared. Only an administrator, or someone
/// whose role lets them do this, may do so, and that person may only give a role whose access they are themselves
/// entitled to (see <see cref="TeamRoleRules.DenyGiveAsync"/>).
/// </summary>
public sealed class AssignShopRoleCommandHandler(
    IApplicationDbContext db,
    ICurrentUserService currentUser,
    IAuditService audit,
    Lornelor.Application.Features.Verification.Notifier? notifier = null)
    : IRequestHandler<AssignShopRoleCommand, Result>
{
    public async Task<Result> Handle(AssignShopRoleCommand request, CancellationToken ct)
    {
        // Checked before the company is resolved, so a refused caller gets this answer before any
        // lookup runs.
        if (!TeamRoleRules.MayGiveRoles(currentUser))
            return Result.Failure("Only the business's owner (an Administrator), or someone whose role has \"Give people roles\", can give people roles.");

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        // With a client in scope the role sits on the person's access to this business; otherwise it sits on the
        // company's own user
        if (CurrentCompanyAccessor.ClientId is not null)
        {
            // Only an undeleted access record for this exact business counts; access to another
            // business is not enough.
            var member = await db.BusinessAccess
                .FirstOrDefaultAsync(a => a.UserId == request.UserId && a.BusinessId == companyId && !a.IsDeleted, ct);
            if (member is null)
                return Result.Failure("That person has no access to this business. Give it in Settings › Group › People.");

            // An administrator is never limited, so a role means nothing for them - don't quietly attach one
            if (member.Role == UserRole.Administrator)
                return Result.Failure("Administrators always have full access, so they don't get a role.");

            ShopRole? role = null;
            // A null RoleId means the role is being taken away: no lookup runs, role stays null
            // and DenyGiveAsync is asked about clearing it.
            if (request.RoleId is { } accountRole)
            {
                // Mine limits the lookup to this company's roles, so an id from another business
                // is treated as not existing.
                role = await ShopRoleMapping.Mine(db.ShopRoles.AsNoTracking(), companyId)
                    .FirstOrDefaultAsync(r => r.Id == accountRole && !r.IsDeleted, ct);
                if (role is null || !role.IsActive)
                    return Result.Failure("That role no longer exists or is switched off.");
            }

            // Only now that the named role is confirmed real and available - check the name being given is not one the
            // person handing it over is not cleared for
            var denial = await TeamRoleRules.DenyGiveAsync(db, currentUser, companyId,
                    new TeamRoleRules.Member(request.UserId, member.Role, member.ShopRoleId, member.Permissions), role, ct);
            if (denial is not null)
                return Result.Failure(denial);

            // Captured before SetRole so the audit's old value is the role the member had before
            // this change.
            var replaced = member.ShopRoleId;
            // Only the role id changes here; the member's level and permissions are passed back
            // unchanged, and the current username is recorded as the one who changed it.
            member.SetRole(member.Role, request.RoleId, member.Permissions, currentUser.Username);
            // Saved before auditing and notifying, so neither runs if the save throws.
            await db.SaveChangesAsync(ct);

            await audit.LogAsync("Team", "User", request.UserId, AuditAction.Permissions,
                request.RoleId is null ? "Custom role taken away in this business" : "Custom role given in this business",
                oldValue: new { roleId = replaced }, newValue: new { roleId = request.RoleId }, ct: ct);

            // Let the administrators know whose role changed
            var memberName = await db.Users.AsNoTracking().Where(u => u.Id == request.UserId).Select(u => u.FullName).FirstOrDefaultAsync(ct);
            await TeamRoleRules.TellAdministratorsAsync(db, notifier, currentUser, companyId,
                role is null ? $"took away {memberName}'s role" : $"gave {memberName} the role {role.Name}", ct);

            return Result.Success();
        }

        // Support users are excluded, so they get the same "no longer exists" answer as a missing
        // user.
        var user = await db.Users
            .FirstOrDefaultAsync(u => u.Id == request.UserId && u.CompanyId == companyId && !u.IsDeleted
                                      && !u.IsLornelorSupport, ct);
        if (user is null)
            return Result.Failure("That user no longer exists.");

        // An administrator is never limited, so a role would mean nothing for them - don't quietly attach one
        if (user.Role == UserRole.Administrator)
            return Result.Failure("Administrators always have full access, so they don't get a role.");

        // The named role has to be confirmed real and available before checking that the person handing it over
        // may give it - the same order as above
        ShopRole? shopRole = null;
        if (request.RoleId is { } roleId)
        {
            // Missing and switched-off roles get separate messages here, unlike the single message
            // in the client branch.
            shopRole = await ShopRoleMapping.Mine(db.ShopRoles.AsNoTracking(), companyId)
                .FirstOrDefaultAsync(r => r.Id == roleId && !r.IsDeleted, ct);
            if (shopRole is null)
                return Result.Failure("That role no longer exists.");
            if (!shopRole.IsActive)
                return Result.Failure($"The role {shopRole.Name} is switched off. Switch it on in Roles first.");
        }

        var refusal = await TeamRoleRules.DenyGiveAsync(db, currentUser, companyId, user, shopRole, ct);
        if (refusal is not null)
            return Result.Failure(refusal);

        // Read before AssignShopRole so the audit records the role being replaced.
        var previous = user.ShopRoleId;
        user.AssignShopRole(request.RoleId);
        await db.SaveChangesAsync(ct);

        // Read back the name of the role that was given. Clearing a role records no name at all
        var givenName = request.RoleId is { } given
            ? await db.ShopRoles.AsNoTracking().Where(r => r.Id == given).Select(r => r.Name).FirstOrDefaultAsync(ct)
            : null;

        await audit.LogAsync("Team", "User", user.Id, AuditAction.Permissions,
            givenName is null ? $"{user.Username}: custom role taken away" : $"{user.Username} given the role {givenName}",
            oldValue: new { roleId = previous }, newValue: new { roleId = request.RoleId }, ct: ct);

        // Tell the administrators, in the same words as above
        await TeamRoleRules.TellAdministratorsAsync(db, notifier, currentUser, companyId,
            givenName is null ? $"took away {user.FullName}'s role" : $"gave {user.FullName} the role {givenName}", ct);

        return Result.Success();
    }
}
