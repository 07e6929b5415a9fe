using System;
using System.Security.Cryptography;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Account;

// People come into your group by email invitation — there is no password for the
// account manager to choose, so there is no weak one to make up and hand over. The
// account manager only says who and what: the email address is where everything
// else is reached.

/// <summary>
/// The account manager adds a person by email, instead of choosing a password for
/// them. They get an email with a link, open it, and choose their own password.
/// The account manager therefore never sets, or will ever see, the person's
/// password.
/// </summary>
public sealed class InvitePersonCommandHandler : IRequestHandler<InvitePersonCommand, Result<InvitationSentDto>>
{
    private readonly IApplicationDbContext           db;
    private readonly ICurrentUserService             me;
    private readonly IPasswordHasher                 hasher;
    private readonly IDeviceService                  device;
    private readonly IAuditService                   audit;
    private readonly ILornelorMailer?                    mailer;
    private readonly ILornelorDownloadLink?              link;

    public InvitePersonCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService me,
        IPasswordHasher hasher,
        IDeviceService device,
        IAuditService audit,
        ILornelorMailer? mailer = null,
        ILornelorDownloadLink? link = null)
    {
        this.db     = db;
        this.me     = me;
        this.hasher = hasher;
        this.device = device;
        this.audit  = audit;
        this.mailer = mailer;
        this.link   = link;
    }

    /// <summary>
    /// The checks run cheapest first, and nothing is written until all pass: mail set up, caller is
    /// a manager, business access, end day, existing person, mobile clash, then the sending limit.
    /// </summary>
    public async Task<Result<InvitationSentDto>> Handle(InvitePersonCommand request, CancellationToken ct)
    {
        // The email is the invitation's subject — there has to be one.
        if (mailer is not { IsSetUp: true })
            return Result.Failure<InvitationSentDto>(
                "LORNELOR can't send emails just now, so it can't send invitations. "
                + "Add the person with a password you choose instead.");

        var manager = await AccountManager.ForAsync(db, me, ct);
        if (manager.IsFailure)
            return Result.Failure<InvitationSentDto>(manager.Error!);
        var m = manager.Value;

        var forBusinesses = await SaveAccountPersonCommandHandler
            .CheckAccessAsync(db, m, request.Access, ct);
        if (forBusinesses is not null)
            return Result.Failure<InvitationSentDto>(forBusinesses);

        // Today's date in Pakistan still counts as valid, because only days strictly before it are
        // refused.
        if (request.AccessUntil is { } until
            && until.Date < ApplicationUser.PakistanDate(DateTime.UtcNow))
        {
            return Result.Failure<InvitationSentDto>(
                "The \"until\" day has passed already. Choose a later day, or leave it empty.");
        }

        // The lookup below compares this address with each stored address lowercased.
        var email = EmailAddresses.Normalize(request.Email);

        // A person still being invited can be invited again — from the waiting list.
        var awaiting = await db.Users.AsNoTracking()
            .Where(u => u.ClientId == m.ClientId && u.MergedIntoId == null
                        && !u.IsDeleted && !u.IsLornelorSupport && u.Email.ToLower() == email)
            .Select(u => new { u.FullName, u.IsActive, u.InvitePending })
            .FirstOrDefaultAsync(ct);
        // Any live person with this address blocks a second account, whether invited, switched off
        // or active. Only the message differs.
        if (awaiting is not null)
        {
            return Result.Failure<InvitationSentDto>(
                awaiting.InvitePending
                    ? $"{awaiting.FullName} is invited already. Select them in the list and choose Send again."
                    : !awaiting.IsActive
                        ? $"{awaiting.FullName} was switched off. Select them in the list and "
                          + "choose Switch on, then tick their businesses."
                        : $"{awaiting.FullName} is already in your group. Select them in the "
                          + "list and tick the businesses for them.");
        }

        // Only the mobile is checked here, since the email was already checked above.
        if (await PersonContacts.ClashAsync(db, m.ClientId, null, null, request.Mobile, null, null, ct) is { } name)
            return Result.Failure<InvitationSentDto>(name);

        if (await Invitations.TooManyAsync(db, m.ClientId, email, ct) is { } held)
            return Result.Failure<InvitationSentDto>(held);

        var inviter = me.Username;

        // Whose CompanyId the invitation and its email carry — the same displayed
        // company the business was listed under, so the people list finds them.
        var companyId = request.Access[0].BusinessId;

        var username = await Usernames.FromEmailAsync(
            db, m.ClientId, Guid.Empty, email, ct);

        // The 32 random bytes are hashed and the plain value is dropped, so the account has no
        // usable password until the person sets one from the link.
        var person = new ApplicationUser(
            username,
            request.FullName.Trim(),
            email,
            request.Access[0].Role,
            hasher.HashPassword(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))),
            device.DeviceId,
            companyId)
        {
            Id         = Guid.NewGuid(),
            CreatedBy  = inviter,
            ModifiedBy = inviter,
        };
        person.JoinClient(m.ClientId);
        person.AwaitInvitation();
        person.SetKind(request.IsVisiting, request.AccessUntil);
        person.SetProfileDetails(request.Mobile, request.Designation, null, null, null);
        db.Users.Add(person);

        // One access row per requested business, each starting with the default permissions of its
        // role.
        foreach (var access in request.Access)
        {
            db.BusinessAccess.Add(new BusinessAccess(
                m.ClientId,
                person.Id,
                access.BusinessId,
                access.Role,
                access.ShopRoleId,
                UserPermissions.GetDefaultPermissions(access.Role),
                inviter));
        }

        // The person and their access are saved before sending. If sending then fails, they stay
        // listed as invited and can be sent again.
        await db.SaveChangesAsync(ct);

        // Who is calling is shown by name — he is the business owner saying who
        // runs his books, not an admin at LORNELOR.
        var inviterName = me.FullName is { Length: > 0 } full ? full : inviter;

        // The caller's own company is preferred, and the first chosen business is used only when
        // the caller has none.
        var sent = await Invitations.SendAsync(
            db, hasher, mailer, link, person, m.ClientId, me.CompanyId ?? companyId, inviterName, ct);

        // This is logged whether or not the email went out; the send result is returned below.
        await audit.LogAsync(
            "Account", "Person", person.Id, AuditAction.Create,
            $"{person.FullName} invited by email ({(request.IsVisiting ? "visiting staff" : "staff")})",
            null,
            new
            {
                person.Username,
                person.FullName,
                request.Access,
                request.IsVisiting,
                request.AccessUntil,
            },
            ct);

        return sent;
    }
}
