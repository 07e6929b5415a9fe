using MediatR;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth;

/// <summary>Takes a code from an invitation email. The code goes with the email it was typed against.
/// Codes are not globally unique, because two businesses can invite the same person at once. The email
/// must not already belong to an email identity: somebody who already has one signs in instead.
/// Every invitation the code is tried against counts the attempt, whether or not the code matched.
/// The invitations and the email's own identity are looked up under no tenant at all, like signup. The
/// invited person is then loaded under the matched invitation's business and group.
/// <para>On a match everything moves at once, in one save: the member's chosen password, the verified
/// email and the accepted invitation.</para></summary>
public sealed class AcceptInvitationByCodeCommandHandler(
    IApplicationDbContext db,
    IPasswordHasher hasher,
    IAuditService audit) : IRequestHandler<AcceptInvitationByCodeCommand, Result<string>>
{
    public const string WrongMessage = "That code isn't right, or the invitation has run out or was cancelled. Check the newest invitation email, or ask the business's owner to send it again.";
    public const string SignInInsteadMessage = "This email already signs in to LORNELOR. Sign in with it and your password: the invitation is waiting for you there.";
    public const string JoinedMessage = "Welcome to LORNELOR Business. Your password is set: sign in with your email and that password.";

    public async Task<Result<string>> Handle(AcceptInvitationByCodeCommand request, CancellationToken ct)
    {
        var email = EmailAddresses.Normalize(request.Email);
        // Only ASCII digits are kept, so spaces or dashes typed in the code are ignored; a null
        // code becomes empty and cannot match.
        var typed = new string((request.Code ?? "").Where(char.IsAsciiDigit).ToArray());
        var now = DateTime.UtcNow;

        // The pending, still-running invitations of this email, newest first.
        using var noCompany = CurrentCompanyAccessor.Push(null, null);
        var invitations = await db.Invitations
            .Where(i => i.EmailKey == email && i.AcceptedUtc == null && i.DeclinedUtc == null
                        && i.CancelledUtc == null && i.UntilUtc > now)
            .OrderByDescending(i => i.SentUtc)
            .ToListAsync(ct);

        Invitation? match = null;
        foreach (var i in invitations.Where(i => i.CodeWorks(now)))
        {
            i.Try();
            // Anything but six digits fails without hashing, yet still counts as a try. Stopping
            // at the first match, newest first, leaves older invitations uncounted.
            if (typed.Length == 6 && hasher.VerifyPassword(i.CodeHash, typed))
            {
                match = i;
                break;
            }
        }
        // Saves the attempt counts before the outcome is known, so a wrong code still uses up
        // tries; returning first would drop them.
        await db.SaveChangesAsync(ct);

        if (match is null)
            return Result.Failure<string>(WrongMessage);

        // Checked only after a matching code, so a wrong code gets the same answer whether or not
        // the email has a login.
        var belongsTo = await EmailHolder.FindAsync(db, email, Guid.Empty, ct);
        if (belongsTo is not null)
            return Result.Failure<string>(SignInInsteadMessage);

        // Pushed over the no-tenant scope; both are released when the method returns, this one
        // first.
        using var scope = CurrentCompanyAccessor.Push(match.BusinessId, match.ClientId);
        var person = await db.Users.FirstOrDefaultAsync(u =>
            u.Id == match.UserId && u.ClientId == match.ClientId
            && u.InvitePending && !u.IsDeleted && u.MergedIntoId == null, ct);
        if (person is null)
            return Result.Failure<string>(WrongMessage);

        person.ChangePassword(hasher.HashPassword(request.NewPassword));
        person.VerifyEmail(email, now);
        person.AcceptInvitation();
        person.ModifiedBy = person.Username;
        match.Accept(now);

        // None of the five changes above is stored unless this one save succeeds.
        try { await db.SaveChangesAsync(ct); }
        // A unique index refuses this when the email was taken in the meantime; anything else is a real
        // failure and stays one.
        catch (DbUpdateException) { return Result.Failure<string>(SignInInsteadMessage); }

        await audit.LogAsync("Account", "Person", person.Id, AuditAction.VerificationSent,
            $"{person.FullName} accepted the invitation with its code and chose a password: joined the group", null, null, ct);

        return Result.Success(JoinedMessage);
    }
}
