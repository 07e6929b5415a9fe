using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Domain.Entities;
using System.Security.Cryptography;

namespace Lornelor.Application.Features.Auth;

/// <summary>
/// How a code request went.
/// <c>Problem</c> is set when no code could be sent; <c>WithSupport</c> when
/// the email failed and the code has to come from LORNELOR support.
/// </summary>
public sealed record EmailCodeSent(string Problem, bool WithSupport = false);

/// <summary>
/// The wording of the code emails, and sending and checking the codes.
/// </summary>
public static class EmailCodes
{
    public const string TooManyMessage =
        "Too many codes have been sent to that email today. Try again tomorrow.";

    public const string WrongCodeMessage =
        "That code isn't right, or it has run out. Ask for a new code.";

    public const string NoEmailServerMessage =
        "LORNELOR can't send emails just now. Try again later, or contact LORNELOR support.";

    public static string SentMessage(string email, EmailCodeSent sent) =>
        sent.WithSupport
            ? $"We couldn't email the code to {email} just now. Contact LORNELOR support: they'll give you the code. It works for 60 minutes."
            : $"We've sent a 6-digit code to {email}. It works for 10 minutes.";

    /// <summary>
    /// Asks for a code and emails it.
    ///
    /// When the email cannot be sent, a locked copy of the code is kept with
    /// it so LORNELOR support can give it to the user.
    /// </summary>
    public static Task<EmailCodeSent> SendAsync(
        IApplicationDbContext db, IPasswordHasher hasher, ILornelorMailer mailer, EmailCodePurpose purpose,
        string email, string name, CancellationToken ct, ISupportCodeLocker? locker = null)
        => SendAsync(db, hasher, mailer, purpose, email, null, name, ct, locker);

    public static async Task<EmailCodeSent> SendAsync(
        IApplicationDbContext db,
        IPasswordHasher hasher,
        ILornelorMailer mailer,
        EmailCodePurpose purpose,
        string email,
        Guid? userId,
        string greetingName,
        CancellationToken ct,
        ISupportCodeLocker locker = null)
    {
        // This is checked before any read or write, so with no mailer set up no row is ever added.
        if (!mailer.IsSetUp)
        {
            return new EmailCodeSent(NoEmailServerMessage);
        }

        // One UTC time serves the whole request, so the minute and day windows and the new row's
        // SentUtc all agree.
        var now = DateTime.UtcNow;
        var dayAgo = now.AddDays(-1);

        // Read first, so a request that cannot be used never changes anything.
        var recent = await db.EmailCodes.AsNoTracking()
            .Where(c => c.SentUtc > dayAgo && (c.Email == email || (userId != null && c.UserId == userId)))
            .Select(c => new { c.Email, c.UserId, c.Purpose, c.SentUtc, WithSupport = c.SupportCopy != null })
            .ToListAsync(ct);

        // Asking twice within a minute does not send a second email.
        var inFlight = recent.FirstOrDefault(
            c => c.Email == email && c.UserId == userId && c.Purpose == purpose &&
                 c.SentUtc > now.AddMinutes(-1));

        // This needs the same email, account and purpose. The earlier answer's support flag is
        // repeated so the user is pointed the same way twice.
        if (inFlight != null)
        {
            return new EmailCodeSent(null, inFlight.WithSupport);
        }

        // At most five codes a day, per address and per account.
        if (recent.Count(c => c.Email == email) >= 5 ||
            (userId != null && recent.Count(c => c.UserId == userId) >= 5))
        {
            // The sixth request in a rolling 24 hours is refused. Codes of every purpose count,
            // including ones that failed to send.
            return new EmailCodeSent(TooManyMessage);
        }

        // The upper bound is exclusive, so values run from 0 to 999999, and D6 pads them, so 42
        // becomes "000042". That is always six digits, which the length check in CheckAsync
        // expects.
        var digits = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");

        // Only the hash is stored. The row is saved before sending, so it counts towards the
        // limits even if the email then fails.
        var code = new EmailCode(purpose, email, userId, hasher.HashPassword(digits), now);
        db.EmailCodes.Add(code);
        await db.SaveChangesAsync(ct);

        var message = purpose == EmailCodePurpose.SignUp
            ? LornelorEmails.Code("Your LORNELOR Business sign-up code", greetingName,
                "You're signing up a new business on LORNELOR Business with this email. Type this code in LORNELOR to confirm it's yours.",
                digits, 10, "If this wasn't you, ignore this email: nothing is made without the code.")
            : LornelorEmails.Code("Confirm your email for LORNELOR Business", greetingName,
                "You're confirming this email to sign in to LORNELOR Business with it. Type this code in LORNELOR.",
                digits, 10, "If this wasn't you, ignore this email: nothing changes without the code.");

        // A null failure means the mail went out.
        var failure = await mailer.SendAsync(email, message, ct);
        if (failure == null)
        {
            return new EmailCodeSent(null);
        }

        // The row above stays: LORNELOR support can still produce this code.
        if (locker == null)
        {
            return new EmailCodeSent("LORNELOR couldn't email the code just now. Try again in a minute.");
        }

        // This is a second save. Because SupportCopy is now set, a repeat request inside the
        // minute also reports the support path.
        code.KeepForSupport(locker.Lock(digits));
        await db.SaveChangesAsync(ct);

        // Support is named because that path still works.
        return new EmailCodeSent(null, WithSupport: true);
    }

    /// <summary>
    /// Whether <paramref name="code"/> is the current code for this address and
    /// purpose. Asking for a new one makes any older one useless.
    /// </summary>
    public static async Task<bool> CheckAsync(
        IApplicationDbContext db,
        IPasswordHasher hasher,
        EmailCodePurpose purpose,
        string email,
        Guid? userId,
        string code,
        CancellationToken ct)
    {
        // Anything but ASCII digits is dropped, so "123 456" and "123-456" both read as "123456".
        var digits = new string((code ?? "").Where(char.IsAsciiDigit).ToArray());
        var now = DateTime.UtcNow;

        // The newest code still working; older ones were already replaced.
        var current = await db.EmailCodes
            .Where(c => c.Purpose == purpose && c.Email == email && c.UserId == userId && c.UsedUtc == null &&
                        c.UntilUtc > now)
            .OrderByDescending(c => c.SentUtc)
            .FirstOrDefaultAsync(ct);

        if (current == null || !current.Works(now))
        {
            return false;
        }

        // Every try counts, right answer or wrong.
        current.Try();
        // An entry that isn't six digits is wrong without reaching the hasher, but it has still
        // used a try.
        var right = digits.Length == 6 && hasher.VerifyPassword(current.CodeHash, digits);
        if (right)
        {
            current.Use(now);
        }

        // A single save records the try, and the use when the code was right.
        await db.SaveChangesAsync(ct);
        return right;
    }
}
