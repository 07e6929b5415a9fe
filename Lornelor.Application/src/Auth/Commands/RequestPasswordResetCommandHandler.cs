using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using System.Security.Cryptography;

namespace Lornelor.Application.Features.Auth.Commands;

/// <summary>
/// Sends a 6-digit reset code to this account's email address.
///
/// Once emailing is set up it always answers the same way, so it can't be used to find out which
/// usernames exist or which of them have an email address.
/// </summary>
public sealed class RequestPasswordResetCommandHandler(
    IApplicationDbContext db, IPasswordHasher hasher, ILornelorMailer mailer, IAuditService audit)
    : IRequestHandler<RequestPasswordResetCommand, Result<string>>
{
    private readonly IApplicationDbContext _db = db;
    private readonly IPasswordHasher _hasher = hasher;
    private readonly ILornelorMailer _mailer = mailer;
    private readonly IAuditService _audit = audit;

    public async Task<Result<string>> Handle(RequestPasswordResetCommand request, CancellationToken ct)
    {
        // Emailing isn't set up, so there's nothing to send a reset with.
        if (!_mailer.IsSetUp)
            return Result.Failure<string>("Resetting a password by email isn't available yet. Ask your shop's administrator, or LORNELOR support, to set a new password for you.");

        // The account is looked up through PasswordReset.FindAsync by shop code and username, the
        // same lookup the reset step uses, so both steps find the same account.
        var user = await PasswordReset.FindAsync(_db, request.ShopCode, request.Username, ct);

        // "If this username has an email address, we've sent it." No account, a deactivated one, or
        // one with no email address: the same answer, so this isn't a way to find out which names exist.
        if (user is null || !user.IsActive || string.IsNullOrWhiteSpace(user.Email) || !user.Email!.Contains('@'))
            return Result.Success("If that account has an email address, we've sent a 6-digit code to it. It works for 15 minutes. No email? Ask your shop's administrator, or LORNELOR support, to set a new password for you.");

        // One clock reading serves both the freshness check and the expiry. A code sent at 10:00
        // runs until 10:15. At 10:00:30, now + 14 minutes is 10:14:30, which is before 10:15, so
        // nothing new is sent. From 10:01 a new code can go out.
        var now = DateTime.UtcNow;

        // A code sent within the last minute is still fresh: asking again says the same and sends nothing.
        if (user.ResetCodeUntilUtc is { } current && current > now.AddMinutes(14))
            return Result.Success("If that account has an email address, we've sent a 6-digit code to it. It works for 15 minutes. No email? Ask your shop's administrator, or LORNELOR support, to set a new password for you.");

        // And not without limit: once the account's codes are used up, nothing more is sent.
        if (user.ResetCodesUsedUp(now))
            return Result.Success("If that account has an email address, we've sent a 6-digit code to it. It works for 15 minutes. No email? Ask your shop's administrator, or LORNELOR support, to set a new password for you.");

        // Made once, here, and stored only as a hash. The address gets it once, in its own email.
        var code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");

        // These 15 minutes must match minutesValid in the email, the 14-minute freshness check and
        // the answer text.
        user.StartPasswordReset(_hasher.HashPassword(code), now.AddMinutes(15));

        // The user isn't signed in, so the account's own company is pushed for the save and the
        // audit. Disposing the scope ends it.
        using (CurrentCompanyAccessor.Push(user.CompanyId))
        {
            // The code is saved before it is emailed, so the emailed code is always the one on
            // record. If saving throws, no email goes out.
            await _db.SaveChangesAsync(ct);

            // And the same answer again if it doesn't send: the alternative is finding out which
            // addresses are real by which requests are answered.
            var failure = await _mailer.SendAsync(
                user.Email!,
                LornelorEmails.Code(
                    "Your LORNELOR Business password reset code", user.FullName,
                    "Here is your code to set a new password for LORNELOR Business.",
                    code, minutesValid: 15,
                    footerNote: "If you didn't ask for it, ignore this email: your password hasn't changed."),
                ct);

            // Only the audit records whether sending failed, because the caller's answer never
            // shows it.
            await _audit.LogAsync("Auth", nameof(ApplicationUser), user.Id, AuditAction.Update,
                failure is null ? $"Password reset code emailed to '{user.Username}'" : $"Password reset code for '{user.Username}' couldn't be emailed: {failure}", null, null, ct);
        }

        // This text must stay word for word the same as the other success answers.
        return Result.Success("If that account has an email address, we've sent a 6-digit code to it. It works for 15 minutes. No email? Ask your shop's administrator, or LORNELOR support, to set a new password for you.");
    }
}
