using System.Security.Cryptography;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Account;

/// <summary>
/// Invite someone by email, naming their businesses and roles. Their
/// access is set up first and the email is sent last, after the save:
/// if the email can't be sent, the person stays added and the answer
/// says the invitation didn't go.
///
/// Re-inviting someone turns their earlier, unanswered invitation off
/// and replaces it with the new one (new code, new time limit); see
/// <see cref="Invitations.SendAsync"/>.
/// </summary>
public sealed record InvitePersonCommand(
    string FullName,
    string Email,
    IReadOnlyList<BusinessAccessInput> Access,
    bool IsVisiting = false,
    DateTime? AccessUntil = null,
    string? Mobile = null,
    string? Designation = null) : IRequest<Result<InvitationSentDto>>;

public sealed class InvitePersonCommandValidator : AbstractValidator<InvitePersonCommand>
{
    public InvitePersonCommandValidator()
    {
        RuleFor(x => x.FullName).NotEmpty().WithMessage("Full name is required.")
            .MaximumLength(100).WithMessage("Full name cannot exceed 100 characters.");
        RuleFor(x => x.Email).Must(e => EmailAddresses.Normalize(e) is not null)
            .WithMessage("Type the person's email address, like ali@gmail.com.");
        RuleFor(x => x.Access).NotNull().Must(a => a is { Count: > 0 })
            .WithMessage("Tick at least one business for them.");
    }
}

internal static class Invitations
{
    /// <summary>Invitations a constructor group may send today.</summary>
    public const int PerGroupDaily = 30;

    /// <summary>
    /// Invitations one email address may receive today: stops the
    /// feature being used to mail a stranger repeatedly.
    /// </summary>
    public const int PerAddressDaily = 5;

    public const string NoEmailMessage =
        "LORNELOR can't send emails just now, so it can't send invitations. Add the person with a " +
        "password you choose instead.";

    /// <summary>
    /// The error to say when today's limits are already reached, for
    /// the group or for <paramref name="email"/>, or null if there's
    /// room.
    /// </summary>
    public static async Task<string?> TooManyAsync(
        IApplicationDbContext db, Guid clientId, string email, CancellationToken ct)
    {
        // The window is the last 24 hours, not the calendar day. An invitation sent at 09:00
        // yesterday stops counting at 09:00 today.
        var dayAgo = DateTime.UtcNow.AddDays(-1);
        var forTheGroup = await db.Invitations.CountAsync(
            i => i.ClientId == clientId && i.SentUtc > dayAgo, ct);
        // With 30 already in the window, the next one is refused, so at most 30 go out.
        if (forTheGroup >= PerGroupDaily)
            return "Your group has sent a lot of invitations today. Try again tomorrow.";

        // Per email rather than per person, because the invited
        // person usually doesn't exist yet, and a stranger's address
        // can't be spammed with the feature.
        var forTheAddress = await db.Invitations.CountAsync(
            i => i.EmailKey == email && i.SentUtc > dayAgo, ct);
        // The match is exact, so email must already be in the form EmailAddresses.Normalize gives,
        // as SendAsync uses when storing it.
        if (forTheAddress >= PerAddressDaily)
            return "Too many invitations have been sent to that email today. Try again tomorrow.";

        return null;
    }

    /// <summary>
    /// Creates the invitation row for <paramref name="person"/>, with a
    /// fresh six-digit code, and emails the person the code and the
    /// download link. Any earlier invitation still waiting for an
    /// answer is cancelled first.
    /// </summary>
    public static async Task<Result<InvitationSentDto>> SendAsync(
        IApplicationDbContext db,
        IPasswordHasher hasher,
        ILornelorMailer mailer,
        ILornelorDownloadLink link,
        ApplicationUser person,
        Guid clientId,
        Guid businessId,
        string invitedBy,
        CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        // Re-inviting: any invitation still waiting for an answer is
        // turned off, so the person ends up with one code, not several.
        var cancelled = await db.Invitations
            .Where(i => i.UserId == person.Id && i.AcceptedUtc == null
                && i.DeclinedUtc == null && i.CancelledUtc == null)
            .ToListAsync(ct);
        // The cancellations and the new row go out in the same save below, so a saved state never
        // holds two waiting invitations.
        foreach (var old in cancelled)
            old.Cancel(now);
        // The upper bound is exclusive, so codes run from 000000 to 999999. "D6" keeps leading
        // zeros, so 42 becomes "000042".
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        var email = EmailAddresses.Normalize(person.Email)!;
        // Only the hash of the code is stored. The plain code exists only here and in the email.
        var invitation = new Invitation(
            clientId, businessId, person.Id, email,
            hasher.HashPassword(code), invitedBy, now);
        db.Invitations.Add(invitation);
        // Saved before emailing, so a mail failure still leaves the new invitation in place and
        // the old codes cancelled.
        await db.SaveChangesAsync(ct);

        // If no group name is found, the email says "A business".
        var group = await db.Clients.AsNoTracking()
            .Where(c => c.Id == clientId)
            .Select(c => c.Name)
            .FirstOrDefaultAsync(ct) ?? "A business";
        // What they're being offered, named, so the email says it.
        var businessNames = await db.BusinessAccess.AsNoTracking()
            .Where(a => a.UserId == person.Id && a.IsActive && !a.IsDeleted)
            .Join(db.Companies.AsNoTracking(), a => a.BusinessId, c => c.Id, (a, c) => c.Name)
            .OrderBy(n => n)
            .ToListAsync(ct);
        // The 7 here must match the "7 days" in the message below. A non-null result means sending
        // failed, and it is reported rather than thrown.
        var failure = await mailer.SendAsync(email, LornelorEmails.Invitation(
            person.FullName, invitedBy, group, businessNames,
            person.IsVisiting, code, 7, link?.Url), ct);
        // Success either way, because the person and invitation are saved. Only the message tells
        // whether the email went.
        return Result.Success(new InvitationSentDto(
            person.Id,
            failure is null
                ? $"Invitation sent to {email}. {person.FullName} accepts it by signing " +
                  $"in to LORNELOR with that email, or, new to LORNELOR, with the code in it. " +
                  "It's open for 7 days."
                : $"{person.FullName} is added, but LORNELOR couldn't email the invitation to {email} " +
                  "just now. Select them and choose Send again later."));
    }

    /// <summary>
    /// The person an invitation command works on, with the manager's
    /// business set, when they were invited, still waiting for an
    /// answer, and wholly manageable. A failure carries the message
    /// the command hands back unchanged.
    /// </summary>
    public static async Task<Result<(AccountManager Manager, ApplicationUser Person)>> WaitingAsync(
        IApplicationDbContext db, ICurrentUserService me, Guid personId, CancellationToken ct)
    {
        var manager = await AccountManager.ForAsync(db, me, ct);
        if (manager.IsFailure) return Result.Failure<(AccountManager, ApplicationUser)>(manager.Error);
        var m = manager.Value;

        // Merged, deleted and support accounts, and people outside the manager's group, all read
        // as not found.
        var person = await db.Users.FirstOrDefaultAsync(
            u => u.Id == personId && u.ClientId == m.ClientId && u.MergedIntoId == null
                && !u.IsDeleted && !u.IsLornelorSupport, ct);
        if (person is null)
            return Result.Failure<(AccountManager, ApplicationUser)>("That person wasn't found.");
        if (!person.InvitePending)
            return Result.Failure<(AccountManager, ApplicationUser)>(
                $"{person.FullName} has joined already: there's no invitation waiting.");

        // Inactive access is included, unlike the email's list, so the check sees every business
        // the person holds.
        var access = await db.BusinessAccess.AsNoTracking()
            .Where(a => a.UserId == person.Id && !a.IsDeleted)
            .ToListAsync(ct);
        if (!m.CanChange(person, access))
            return Result.Failure<(AccountManager, ApplicationUser)>(
                "This person was invited to businesses you don't manage: ask the group's owner.");

        return Result.Success((m, person));
    }
}
