using System.Security.Cryptography;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth;

/// <summary>What the owner has switched on for signing in.</summary>
public sealed record SignInSafetyDto(bool TwoStep, int IdleLockMinutes, bool EmailReady = true);

public sealed partial record GetSignInSafetyQuery : IRequest<Result<SignInSafetyDto>>;

public sealed partial record SaveSignInSafetyCommand : IRequest<Result>;

/// <summary>
/// Lets a signed-in person confirm they are really there when LORNELOR has gone idle — moving
/// the mouse or pressing a key is not proof, anyone can do that at an unattended desk.
/// </summary>
public sealed partial record ConfirmMyPasswordCommand : IRequest<Result>;

/// <summary>
/// Signing in on a computer LORNELOR hasn't been used on before (Security on): the password is
/// half the proof, the second half is a 6-digit code emailed to the person signing in.
///
/// The verifier keeps a hash of the code, never the code itself; the code lives ten minutes.
/// </summary>
public static class TwoStepSignIn
{
    /// <summary>AppSetting keys for the owner's two-step and idle-lock switches.</summary>
    public const string TwoStepKey = "Security.TwoStep";
    public const string IdleLockKey = "Security.IdleLockMinutes";

    /// <summary>How long a sign-in code lives.</summary>
    public const int CodeMinutes = 10;

    /// <summary>The message the front end keys off: a sign-in answered with this is
    /// waiting for the code, not refused.</summary>
    public const string CodeNeeded = "Code needed:";
    /// <summary>
    /// Starts with CodeNeeded, so the front end still waits for a code rather than treating the
    /// sign-in as refused.
    /// </summary>
    public const string WrongCodeMessage =
        "Code needed: that code isn't right, or it has run out. Type the newest code, or sign in again for a new one.";
    /// <summary>
    /// Doesn't start with CodeNeeded, so the front end reads it as a refusal.
    /// </summary>
    public const string UsedUpMessage =
        "Too many codes today. Try again tomorrow, or sign in on a computer you have used before.";

    /// <summary>
    /// Only the owner and admins — the people who can see and change the whole business.
    /// </summary>
    public static bool AppliesTo(UserRole role) => role is UserRole.Owner or UserRole.Admin;

    public static async Task<bool> IsOnAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // Only a live setting whose value is exactly "on" counts; no row means off.
        return await db.AppSettings.AsNoTracking()
            .AnyAsync(s => s.CompanyId == companyId && s.Key == TwoStepKey && s.Value == "on" && !s.IsDeleted, ct);
    }

    /// <summary>
    /// Tracks the group the account signs in to (ClientId). An account with no group yet is
    /// checked by its role and the company's one setting.
    /// </summary>
    public static async Task<bool> AppliesToAsync(IApplicationDbContext db, ApplicationUser user, CancellationToken ct)
    {
        if (user.ClientId is not { } clientId)
            return AppliesTo(user.Role) && await IsOnAsync(db, user.CompanyId, ct);

        // A group with two-step off, or no such group, exempts everyone in it, owners too.
        if (!await db.Clients.AsNoTracking().AnyAsync(c => c.Id == clientId && c.TwoStep, ct))
            return false;

        var userId = user.Id;
        // Inside a group the account's own Role isn't used: being the group owner, or having
        // active Owner or Admin access to any of its businesses, decides.
        return user.IsOwner
            || await db.BusinessAccess.AsNoTracking()
                .AnyAsync(a => a.UserId == userId && a.IsActive && !a.IsDeleted
                               && (a.Role == UserRole.Owner || a.Role == UserRole.Admin), ct);
    }

    /// <summary>"ka•••@example.com" — enough to tell the person whose code it is, without showing
    /// the whole address to whoever is at their desk.</summary>
    public static string Mask(string email)
    {
        var at = email.IndexOf('@');
        if (at <= 0) return "your email";
        var local = email[..at];
        return (local.Length <= 2 ? local[..1] : local[..2]) + "•••" + email[at..];
    }

    /// <summary>
    /// Null: verified. Otherwise the words the person will read.
    /// </summary>
    internal static async Task<string?> CheckAsync(
        IApplicationDbContext db, ApplicationUser user, string code,
        IPasswordHasher hasher, Lornelor.Application.Features.Auth.Commands.ILornelorMailer mailer,
        IAuditService audit, CancellationToken ct)
    {
        var now = DateTime.UtcNow;

        if (!string.IsNullOrWhiteSpace(code))
        {
            // A used-up day stops here without touching the count that already stands.
            if (user.SignInCodesUsedUp(now))
                return UsedUpMessage;

            // Every code that reaches the code check is counted, so guessing an emailed code
            // is limited per day, not only per fresh code.
            user.TrySignInCode();

            var stored = user.SignInCodeHash;
            // An expired code, or no code at all, fails even when the digits match.
            bool verified = stored is not null && user.SignInCodeUntilUtc is { } c && c > now
                            && hasher.VerifyPassword(stored, code.Trim());

            // A right code is used up; a wrong one stays good while it lives.
            if (verified)
                user.EndSignInCode();

            // Saved on a wrong code too, so the day's count keeps the failed try.
            await db.SaveChangesAsync(ct);
            return verified ? null : WrongCodeMessage;
        }

        // No code typed: send a fresh code, unless one was sent within the last minute.
        if (user.SignInCodesUsedUp(now))
            return UsedUpMessage;

        // A code sent 30 seconds ago still has 9.5 minutes left, more than CodeMinutes - 1 = 9, so
        // no new one is sent and the last message asks for the code already sent.
        if (!(user.SignInCodeUntilUtc is { } until && until > now.AddMinutes(CodeMinutes - 1)))
        {
            // The upper bound is exclusive, so codes run from 0 to 999999, zero-padded: 42 becomes
            // "000042".
            var fresh = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            // The new hash is saved before the email goes out, so it stands even if sending fails.
            user.StartSignInCode(hasher.HashPassword(fresh), now.AddMinutes(CodeMinutes));
            await db.SaveChangesAsync(ct);

            var problem = await mailer.SendAsync(
                user.Email,
                LornelorEmails.Code(
                    "Your LORNELOR Business sign-in code",
                    user.FullName,
                    "Someone (we hope you) is signing in to LORNELOR Business with your account on a computer not used before.",
                    fresh, CodeMinutes,
                    "If this wasn't you, don't share the code and change your password."),
                ct);

            using (CurrentCompanyAccessor.Push(user.CompanyId, null))
            {
                await audit.LogAsync(
                    "Auth", nameof(ApplicationUser), user.Id, AuditAction.Other,
                    problem is null
                        ? $"Sign-in code emailed to '{user.Username}' for a new computer"
                        : $"Sign-in code for '{user.Username}' couldn't be emailed: {problem}",
                    ct: ct);
            }

            // Not that the code was wrong — that the person needs one they couldn't get.
            if (problem is not null)
                return "LORNELOR couldn't email your sign-in code just now. Try again in a minute.";
        }

        return $"{CodeNeeded} this is a new computer for '{user.Username}', so LORNELOR emailed a 6-digit code to {Mask(user.Email)}. Type it to sign in.";
    }
}
