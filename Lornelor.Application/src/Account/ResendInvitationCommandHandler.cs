/*
 * Sends a fresh invitation link to a person who is still waiting on one. It needs a mailer that is
 * set up, then finds the person through Invitations.WaitingAsync and checks the per-address limit
 * with Invitations.TooManyAsync. Invitations.SendAsync does the sending, and its result is
 * returned after an Update audit entry.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Account;

// A second invitation to someone who has not answered the first: the same account,
// a fresh link.

public sealed class ResendInvitationCommandHandler : IRequestHandler<ResendInvitationCommand, Result<InvitationSentDto>>
{
    private readonly IApplicationDbContext db;
    private readonly ICurrentUserService   me;
    private readonly IPasswordHasher       hasher;
    private readonly IAuditService         audit;
    private readonly ILornelorMailer?          mailer;
    private readonly ILornelorDownloadLink?    link;

    public ResendInvitationCommandHandler(
        IApplicationDbContext db, ICurrentUserService me, IPasswordHasher hasher,
        IAuditService audit, ILornelorMailer? mailer = null, ILornelorDownloadLink? link = null)
    {
        this.db = db; this.me = me; this.hasher = hasher; this.audit = audit;
        this.mailer = mailer; this.link = link;
    }

    public async Task<Result<InvitationSentDto>> Handle(ResendInvitationCommand request, CancellationToken ct)
    {
        // With no mailer, or one that is not set up, the request fails before anything is read.
        if (mailer is not { IsSetUp: true })
            return Result.Failure<InvitationSentDto>(
                "LORNELOR can't send emails just now, so it can't send invitations. "
                + "Add the person with a password you choose instead.");

        var found = await Invitations.WaitingAsync(db, me, request.PersonId, ct);
        if (found.IsFailure)
            return Result.Failure<InvitationSentDto>(found.Error!);
        // m's ClientId scopes both the limit check and the send.
        var (m, person) = found.Value;

        // The stored email is normalized the same way the invite handler normalizes it, so the
        // limit check counts the same form of the address.
        var email = EmailAddresses.Normalize(person.Email);

        if (await Invitations.TooManyAsync(db, m.ClientId, email, ct) is { } held)
            return Result.Failure<InvitationSentDto>(held);

        // The caller's full name is used, or the username when that name is null or empty.
        var inviter = me.FullName is { Length: > 0 } full ? full : me.Username;
        // The caller's CompanyId is used when it has one; otherwise the person's own CompanyId is
        // used.
        var sent = await Invitations.SendAsync(
            db, hasher, mailer, link, person, m.ClientId, me.CompanyId ?? person.CompanyId, inviter, ct);

        // The entry is written whatever the send returned.
        await audit.LogAsync(
            "Account", "Person", person.Id, AuditAction.Update,
            "Invitation sent again to " + person.FullName, null, null, ct);

        return sent;
    }
}
