using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Auth;

/// <summary>
/// Checks the signed-in person's own password — the lock screen's goodwill: it's their account,
/// they must have walked away. Counts toward their lockout: guessing at a lock screen is still guessing.
/// </summary>
public sealed partial record ConfirmMyPasswordCommand(string? Password) : IRequest<Result>;

public sealed class ConfirmMyPasswordCommandHandler(
    IApplicationDbContext db, ICurrentUserService currentUser, IPasswordHasher hasher, IAuditService audit)
    : IRequestHandler<ConfirmMyPasswordCommand, Result>
{
    public async Task<Result> Handle(ConfirmMyPasswordCommand request, CancellationToken ct)
    {
        if (currentUser.UserId is not { } me)
            return Result.Failure("Sign in again.");

        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == me && !u.IsDeleted, ct);
        // An account in a joined group signs in with its root's password, held in the root's group.
        if (user?.LinkedToId is { } rootId)
            using (CurrentCompanyAccessor.Push(null, null))
                user = await db.Users.FirstOrDefaultAsync(u => u.Id == rootId && !u.IsDeleted, ct);
        if (user is null || !user.IsActive)
            return Result.Failure("Sign in again.");
        // A locked account is refused before the password is verified, so no guess is tried while
        // locked.
        if (user.IsLocked)
            return Result.Failure("Too many wrong passwords. Sign out, and sign in again in 15 minutes.");

        // A null password is verified as an empty string rather than rejected outright.
        if (!hasher.VerifyPassword(user.PasswordHash, request.Password ?? ""))
        {
            // The count is saved before IsLocked is read again below, so the guess that trips the
            // lock gets the lockout message.
            user.RecordFailedLogin();
            await db.SaveChangesAsync(ct);
            await audit.LogAsync("Auth", nameof(ApplicationUser), user.Id, AuditAction.Other,
                $"Wrong password to unlock LORNELOR for '{user.Username}'", ct: ct);
            return Result.Failure(user.IsLocked
                ? "Too many wrong passwords. Sign out, and sign in again in 15 minutes."
                : "That password isn't right.");
        }

        // A correct unlock goes through the same success path as a sign-in.
        user.RecordSuccessfulLogin();
        await db.SaveChangesAsync(ct);
        return Result.Success();
    }
}
