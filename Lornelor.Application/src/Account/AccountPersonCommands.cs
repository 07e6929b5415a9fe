/*
 * Handles three changes an account manager can make to another person in their own group:
 * switching them on or off, granting or removing the owner title, and resetting their password.
 * Each handler first resolves the caller through AccountManager.ForAsync and stops on its failure,
 * then loads the target only within the caller's ClientId, skipping merged, deleted and support
 * users. Requests that would change nothing return success without saving. Every change is saved
 * before the audit entry is written.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Account;

/// <summary>
/// Switch a person on or off for the whole group. Only an owner may do this, and never for themselves.
/// </summary>
public sealed class SetAccountPersonActiveCommandHandler(
    IApplicationDbContext db, ICurrentUserService me, IAuditService audit)
    : IRequestHandler<SetAccountPersonActiveCommand, Result>
{
    public async Task<Result> Handle(SetAccountPersonActiveCommand request, CancellationToken ct)
    {
        Result<AccountManager> manager = await AccountManager.ForAsync(db, me, ct);
        if (manager.IsFailure) return Result.Failure(manager.Error);
        if (!manager.Value.IsOwner)
            return Result.Failure("Only the group's owner can switch a person off (it affects every business).");
        // This is checked before the lookup, so an owner asking about their own Id is refused even
        // if that record would not be found.
        if (request.Id == manager.Value.UserId) return Result.Failure("You can't switch yourself off.");

        // A person from another group, a merged or deleted record, or a support user all give the
        // same "not found" result.
        ApplicationUser? person = await db.Users.FirstOrDefaultAsync(u =>
            u.Id == request.Id && u.ClientId == manager.Value.ClientId && u.MergedIntoId == null
            && !u.IsDeleted && !u.IsLornelorSupport, ct);
        if (person is null) return Result.Failure("That person wasn't found.");
        // A pending invite is refused even when the requested state already matches, because this
        // check runs before the no-change check.
        if (person.InvitePending)
            return Result.Failure($"{person.FullName} hasn't accepted the invitation yet. Send it again, or cancel it.");
        // For example, if IsActive is true and the request asks for true, the handler returns
        // success with no save and no audit entry.
        if (person.IsActive == request.IsActive) return Result.Success();

        if (request.IsActive) person.Activate(); else person.Deactivate();
        person.ModifiedBy = me.Username;
        // The audit entry is written only after the save, so a failed save leaves no record of a
        // switch that never happened.
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("Account", "Person", person.Id, AuditAction.Update,
            $"{person.Username} switched {(request.IsActive ? "on" : "off")} (every business)", cancellationToken: ct);
        return Result.Success();
    }
}

/// <summary>Make an Owner, or take the title back (never from the last owner, never without switching them on first).</summary>
public sealed class SetAccountOwnerCommandHandler(
    IApplicationDbContext db, ICurrentUserService me, IAuditService audit)
    : IRequestHandler<SetAccountOwnerCommand, Result>
{
    public async Task<Result> Handle(SetAccountOwnerCommand request, CancellationToken ct)
    {
        Result<AccountManager> manager = await AccountManager.ForAsync(db, me, ct);
        if (manager.IsFailure) return Result.Failure(manager.Error);
        if (!manager.Value.IsOwner) return Result.Failure("Only an owner can make or remove owners.");

        Guid clientId = manager.Value.ClientId;
        ApplicationUser? person = await db.Users.FirstOrDefaultAsync(u =>
            u.Id == request.Id && u.ClientId == clientId && u.MergedIntoId == null
            && !u.IsDeleted && !u.IsLornelorSupport, ct);
        if (person is null) return Result.Failure("That person wasn't found.");
        // A request that matches the current title succeeds without checking whether the person is
        // switched on.
        if (person.IsOwner == request.IsOwner) return Result.Success();

        // Only granting the title needs an active person; removing it from someone who is switched
        // off is allowed.
        if (request.IsOwner && !person.IsActive) return Result.Failure("Switch this person on first.");
        // Removal needs another owner in the group who is active, not merged and not deleted. For
        // example, with owners A and B where B is switched off, removing A fails.
        if (!request.IsOwner && !await db.Users.AnyAsync(u => u.ClientId == clientId
            && u.IsOwner && u.IsActive && u.Id != person.Id && u.MergedIntoId == null && !u.IsDeleted, ct))
            return Result.Failure("A group needs at least one owner. Make someone else an owner first.");

        person.SetOwner(request.IsOwner);
        person.ModifiedBy = me.Username;
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("Account", "Person", person.Id, AuditAction.Permission,
            request.IsOwner ? $"{person.Username} made an owner of the group" : $"{person.Username} is no longer an owner",
            cancellationToken: ct);
        return Result.Success();
    }
}

/// <summary>
/// Sets a manual-login person's password. They must set their own at the next sign-in, their
/// fingerprint keys are wiped, and their sign-in ends everywhere.
/// </summary>
public sealed class ResetAccountPersonPasswordCommandHandler(
    IApplicationDbContext db, ICurrentUserService me, IPasswordHasher hasher, IAuditService audit)
    : IRequestHandler<ResetAccountPersonPasswordCommand, Result>
{
    public async Task<Result> Handle(ResetAccountPersonPasswordCommand request, CancellationToken ct)
    {
        Result<AccountManager> manager = await AccountManager.ForAsync(db, me, ct);
        if (manager.IsFailure) return Result.Failure(manager.Error);
        AccountManager caller = manager.Value;

        // Callers are sent to their own password-change flow and cannot reset their own password
        // here.
        if (request.Id == caller.UserId) return Result.Failure("Use Change Password to change your own password.");

        ApplicationUser? person = await db.Users.FirstOrDefaultAsync(u =>
            u.Id == request.Id && u.ClientId == caller.ClientId && u.MergedIntoId == null
            && !u.IsDeleted && !u.IsLornelorSupport, ct);
        if (person is null) return Result.Failure("That person wasn't found.");

        // These access rows, loaded read-only and without deleted ones, let CanChange compare the
        // person's businesses with the caller's.
        List<BusinessAccess> access = await db.BusinessAccess.AsNoTracking()
            .Where(a => a.UserId == person.Id && !a.IsDeleted).ToListAsync(ct);
        if (!caller.CanChange(person, access))
            return Result.Failure(person.IsOwner ? "Only an owner can reset an owner's password."
                : "This person also works in businesses you don't manage: ask the group's owner.");

        // People who sign in by email, or who have not accepted their invite, have no password to
        // set here.
        if (person.SignsInWithEmail || person.InvitePending)
            return Result.Failure(SaveAccountPersonCommandHandler.OwnSignInMessage(person.FullName, "password"));
        if (!person.IsActive) return Result.Failure("Switch this person on first.");

        // The new hash, the forced change, the cleared fingerprint keys and the unlock are all
        // saved together by the single SaveChangesAsync.
        person.ChangePassword(hasher.HashPassword(request.NewPassword));
        person.RequirePasswordChange();
        person.ClearFingerprintKeys();
        person.Unlock();
        person.ModifiedBy = me.Username;
        await db.SaveChangesAsync(ct);
        // Token revocation runs only after the new password is stored, which ends every existing
        // sign-in for that person.
        await RefreshTokenRevocation.RevokeAllForUserAsync(db, person.Id, ct);
        await audit.LogAsync("Account", "Person", person.Id, AuditAction.Update,
            $"Password reset for {person.Username} by {me.Username} (must change at next sign-in)", cancellationToken: ct);
        return Result.Success();
    }
}
