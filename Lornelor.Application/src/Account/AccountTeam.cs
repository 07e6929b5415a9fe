using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Account;

/// <summary>
/// <c>[team-management]</c> — the Settings › People changes that don't go through
/// <c>SaveAccountPersonCommandHandler</c>: adding a <i>team</i> member, switching one off
/// <i>here</i>, making one an Administrator here, resetting a password and editing a profile.
/// </summary>
internal static class AccountTeam
{
    /// <summary>The roles you can give — the same three the Settings › People invite offers.</summary>
    private static readonly HashSet<UserRole> TeamRoles = [UserRole.Manager, UserRole.Salesman, UserRole.Cashier];

    public static async Task<Result<Guid>> CreateAsync(IApplicationDbContext db, ICurrentUserService me, IPasswordHasher hasher, IDeviceService device, IAuditService audit, string? username, string fullName, string? email, string password, UserRole role, CancellationToken ct)
    {
        var m = await AccountManager.ForAsync(db, me, ct);
        if (m.IsFailure) return Result.Failure<Guid>(m.Error);

        var businessId = me.CompanyId;
        if (businessId is null)
            return Result.Failure<Guid>("Your session is not linked to a company.");

        if (!TeamRoles.Contains(role))
            return Result.Failure<Guid>("Team members can only be Manager, Salesman, or Cashier. Administrators are created at signup.");
        // Gives only a role below the caller's own in this business.
        if (!m.Value.CanGive(businessId.Value, role))
            return Result.Failure<Guid>("You can only give roles below your own.");

        // A blank username is made from the email; a given one is trimmed and lower-cased before
        // the uniqueness test.
        var name = string.IsNullOrWhiteSpace(username)
            ? await Usernames.FromEmailAsync(db, m.Value.ClientId, businessId.Value, email ?? "", ct)
            : username.Trim().ToLowerInvariant();

        // The login is one line per group — so the test is "is this name taken in my group".
        // Adding someone who already works in my businesses is its own operation.
        // Only live people count: merged or deleted logins don't hold the name.
        if (await db.Users.AnyAsync(u => u.ClientId == m.Value.ClientId
            && u.Username == name && u.MergedIntoId == null && !u.IsDeleted, ct))
            return Result.Failure<Guid>($"A user with username '{username}' already exists in your group. To let them work here too, give them this business in Settings › Group › People.");

        // No person id or old contacts yet, so the email is checked against everyone in the group.
        var takenInGroup = await PersonContacts.ClashAsync(db, m.Value.ClientId, null, email, null, null, null, ct);
        if (takenInGroup is not null) return Result.Failure<Guid>(takenInGroup);

        // A missing email is stored as an empty string.
        var user = new ApplicationUser(name, fullName, email ?? string.Empty, role, hasher.HashPassword(password), device.DeviceId, businessId.Value)
        {
            CreatedBy = me.Username,
            ModifiedBy = me.Username
        };
        user.JoinClient(m.Value.ClientId);
        user.RequirePasswordChange(); // [must-set-own-password]
        db.Users.Add(user);
        // Access is given only to the caller's current business, with the same role as the person.
        db.BusinessAccess.Add(new BusinessAccess(m.Value.ClientId, user.Id, businessId.Value, role, null, null, me.Username));
        // save → log (never log before save)
        await db.SaveChangesAsync(me.UserId?.ToString() ?? me.Username, ct);
        // Logged only after a successful save, so a failed save leaves no entry.
        await audit.LogAsync("UserManagement", nameof(ApplicationUser), user.Id, AuditAction.Create, $"User '{user.Username}' created with role '{role}' (group person, this business)", null, null, ct);
        return Result.Success(user.Id);
    }

    /// <summary>
    /// <c>[team-management]</c> <c>userdetails/toggleuser</c> + <c>toggle-user-access</c>.
    /// Switching off <i>here</i> only — the person stays in the group and their other businesses keep working.
    /// </summary>
    public static async Task<Result> SetActiveHereAsync(IApplicationDbContext db, ICurrentUserService me, IAuditService audit, Guid userId, bool active, CancellationToken ct)
    {
        var found = await FindAsync(db, me, userId, ct);
        if (found.IsFailure) return Result.Failure(found.Error);
        var (m, person, places, access) = found.Value;

        // A manager can't lock themselves out, even with the right to change others.
        if (userId == m.UserId) return Result.Failure("You can't switch off your own sign-in.");
        if (!m.CanChange(person, places)) return Result.Failure(person.IsOwner ? "Only an owner can change an owner." : "This person also works in businesses you don't manage: ask the group's owner.");
        if (access is null) return Result.Failure("This person has no access to this business.");

        // Asking for the state it already has is a success with no save and no audit entry.
        if (access.IsActive != active)
        {
            access.SetActive(active, me.Username);
            await db.SaveChangesAsync(ct);
            await audit.LogAsync("UserManagement", nameof(ApplicationUser), person.Id, AuditAction.Update,
                $"User '{person.Username}' {(active ? "allowed in this business again" : "switched off in this business")} by '{me.Username}'", null, null, ct);
        }
        return Result.Success();
    }

    /// <summary>
    /// <c>[team-management]</c> <c>userdetails/toggle-user-access</c>, the "Make Administrator"
    /// switch for this business. Owner-only; owners themselves already have full access everywhere.
    /// </summary>
    public static async Task<Result> SetAdministratorHereAsync(IApplicationDbContext db, ICurrentUserService me, IAuditService audit, Guid userId, bool administrator, CancellationToken ct)
    {
        // Checked before anything is loaded, so a non-owner gets this answer for any id.
        if (!me.IsOwner) return Result.Failure("Only the group's owner can make someone an Administrator.");

        var found = await FindAsync(db, me, userId, ct);
        if (found.IsFailure) return Result.Failure(found.Error);
        var (_, person, _, access) = found.Value;

        // Owners are refused outright, whether switching on or off.
        if (person.IsOwner) return Result.Failure("Owners have full access to every business already.");
        if (access is null) return Result.Failure("This person has no access to this business.");

        // Already in the wanted state: succeeds with no save and no audit entry.
        if ((access.Role == UserRole.Administrator) == administrator) return Result.Success();

        // Making them an Administrator gives them that role's default rights; taking it away
        // puts them back to a Salesman with that role's defaults.
        var role = administrator ? UserRole.Administrator : UserRole.Salesman;
        // Any custom rights on this access are replaced by the new role's defaults, in both
        // directions.
        access.SetRole(role, null, UserPermissions.GetDefaultPermissions(role), me.Username);
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("Team", "User", person.Id, AuditAction.PermissionChange,
            administrator ? $"{person.Username} made an Administrator of this business" : $"{person.Username}: Administrator access here taken away", null, null, ct);
        return Result.Success();
    }

    /// <summary>
    /// <c>[team-management]</c> <c>userdetails/resetpassword</c> — sets a new password and forces
    /// revocation of active sessions. Only for people you may change.
    /// </summary>
    public static async Task<Result> ResetPasswordAsync(IApplicationDbContext db, ICurrentUserService me, IPasswordHasher hasher, IAuditService audit, Guid userId, string newPassword, bool mustChange, CancellationToken ct)
    {
        var found = await FindAsync(db, me, userId, ct);
        if (found.IsFailure) return Result.Failure(found.Error);
        var (m, person, places, _) = found.Value;

        if (userId == m.UserId) return Result.Failure("Use Change Password to update your own password.");
        if (!m.CanChange(person, places))
            return Result.Failure(person.IsOwner ? "Only an owner can reset an owner's password." : "This person also works in businesses you don't manage: ask the group's owner.");
        // Someone who signs in with an email, or hasn't finished their invite, keeps their own password.
        if (person.SignsInWithEmail || person.InvitePending)
            return Result.Failure(SaveAccountPersonCommandHandler.OwnSignInMessage(person.FullName, "password"));
        // Tested on the person's own active flag, not on access to this business.
        if (!person.IsActive)
            return Result.Failure("Cannot reset password for an inactive user.");

        // The new hash replaces the old, the fingerprint keys go and any lockout is lifted in one
        // save.
        person.ChangePassword(hasher.HashPassword(newPassword));
        person.ClearFingerprintKeys(); // keyed to the old password's hash
        person.Unlock();
        if (mustChange) person.RequirePasswordChange();
        person.ModifiedBy = me.Username;

        await db.SaveChangesAsync(ct);
        // Sessions are revoked only after the new password is saved, so a failed save leaves the
        // old password and its sessions as they were.
        await RefreshTokenRevocation.RevokeAllForUserAsync(db, person.Id, ct);
        await audit.LogAsync("UserManagement", nameof(ApplicationUser), person.Id, AuditAction.Update,
            $"Password reset for user '{person.Username}' by '{me.Username}'" + (mustChange ? " (must change on next login)" : ""), null, null, ct);
        return Result.Success();
    }

    /// <summary>
    /// <c>[team-management]</c> <c>userdetails/save</c>, the profile half — the person, the
    /// place and the kind + rights are <see cref="SaveAccountPersonCommandHandler"/>'s job.
    /// </summary>
    public static async Task<Result> UpdateDetailsAsync(IApplicationDbContext db, ICurrentUserService me, IAuditService audit,
        Guid userId, string? fullName, string? email, string? mobile, string? designation, string? department, string? cnic, string? photo, CancellationToken ct)
    {
        var found = await FindAsync(db, me, userId, ct);
        if (found.IsFailure) return Result.Failure(found.Error);
        var (m, person, places, _) = found.Value;

        // People may always edit their own profile; anyone else needs CanChange.
        if (userId != m.UserId && !m.CanChange(person, places))
            return Result.Failure(person.IsOwner ? "Only an owner can change an owner's details." : "This person also works in businesses you don't manage: ask the group's owner.");

        // Checked BEFORE anything is changed, so a failure never leaves half-made edits tracked.
        var takenInGroup = await PersonContacts.ClashAsync(db, m.ClientId, person.Id, email, mobile, person.Email, person.Mobile, ct);
        if (takenInGroup is not null) return Result.Failure(takenInGroup);

        // Only when editing someone else; people may change their own email here.
        if (userId != m.UserId)
        {
            // Someone who signs in with their email keeps it: only they may change it.
            if (person.SignsInWithEmail || person.InvitePending)
            {
                var keptEmail = PersonContacts.Email(email);
                // Both sides go through PersonContacts.Email, so only a difference that survives
                // it counts. An email that comes back null is not refused here: the stored one is kept below.
                if (keptEmail is not null && keptEmail != PersonContacts.Email(person.Email))
                    return Result.Failure(SaveAccountPersonCommandHandler.OwnSignInMessage(person.FullName, "email"));
            }
        }

        // Someone else's email sign-in is kept, so a blank email doesn't clear it.
        person.UpdateProfile(fullName, userId != m.UserId && (person.SignsInWithEmail || person.InvitePending) ? person.Email : email ?? string.Empty);
        person.SetProfileDetails(mobile, designation, department, cnic, photo);
        person.ModifiedBy = me.Username;
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("UserManagement", nameof(ApplicationUser), person.Id, AuditAction.Update, $"Profile updated for user '{person.Username}' by '{me.Username}'.", null, null, ct);

        return Result.Success();
    }

    /// <summary>
    /// Loads the target, scoped to the caller's group, with every business access the person
    /// holds and the one for the caller's current business, if any.
    /// </summary>
    private static async Task<Result<(AccountManager Manager, ApplicationUser Person, List<BusinessAccess> Access, BusinessAccess? Here)>> FindAsync(IApplicationDbContext db, ICurrentUserService me, Guid userId, CancellationToken ct)
    {
        var m = await AccountManager.ForAsync(db, me, ct);
        if (m.IsFailure) return Result.Failure<(AccountManager, ApplicationUser, List<BusinessAccess>, BusinessAccess?)>(m.Error);

        var manager = m.Value;
        // Scoped to the caller's group, so an id from another group, a merged, deleted or support
        // login all read as "User not found."
        var person = await db.Users.FirstOrDefaultAsync(u => u.Id == userId && u.ClientId == manager.ClientId && u.MergedIntoId == null && !u.IsDeleted && !u.IsLornelorSupport, ct);
        if (person is null) return Result.Failure<(AccountManager, ApplicationUser, List<BusinessAccess>, BusinessAccess?)>("User not found.");

        // Every live access row across the group's businesses, which CanChange weighs. Here is
        // null when the session has no company or the person has no row for it.
        var access = await db.BusinessAccess.Where(a => a.UserId == userId && !a.IsDeleted).ToListAsync(ct);
        return Result.Success((manager, person, access, access.FirstOrDefault(a => a.BusinessId == me.CompanyId)));
    }
}
