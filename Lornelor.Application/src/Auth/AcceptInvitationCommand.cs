using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Shared.Contracts;

namespace Lornelor.Application.Features.Auth;

/// <summary>
/// Accepting an invitation: the invited person takes the place the owner prepared for them,
/// joins its businesses, and everything waiting for them is theirs. Also where they decline.
/// </summary>
public sealed class AcceptInvitationCommandHandler(
    IApplicationDbContext db, ICurrentUserService me, IAuditService audit)
    : IRequestHandler<AcceptInvitationCommand, Result<InvitationAcceptedDto>>
{
    public const string GoneMessage =
        "This invitation has been cancelled or has run out. Ask the business's owner to send it again.";

    public async Task<Result<InvitationAcceptedDto>> Handle(AcceptInvitationCommand request, CancellationToken ct)
    {
        var root = await MySignIn.RootAsync(db, me, ct);
        // A missing sign-in also leaves the email null and fails here.
        var email = root?.EmailKey;
        if (email is null)
            return Result.Failure<InvitationAcceptedDto>("Confirm your email first: invitations come to it.");
        var before = new List<BusinessOption>();

        // None of my businesses yet: I reach the invitation by my own number alone.
        var now = DateTime.UtcNow;
        Invitation? invitation;
        // The lookup matches both the invitation id and the caller's own email key, so it finds
        // only invitations sent to that email.
        using (CurrentCompanyAccessor.Push())
        {
            invitation = await db.Invitations
                .FirstOrDefaultAsync(i => i.Id == request.Id && i.EmailKey == email, ct);
            if (invitation is null || !invitation.IsOpen(now))
                return Result.Failure<InvitationAcceptedDto>(GoneMessage);
            // One email: one person in a group. If someone I already enjoy rights as is already there,
            // the invitation cannot add another: the owner ticks the businesses for them instead.
            if ((await EmailFamily.PeopleAsync(db, root, ct)).Any(p => p.ClientId == invitation.ClientId))
                return Result.Failure<InvitationAcceptedDto>(
                    "You already work in this group with your sign-in. "
                    + "Ask its owner to tick the businesses for you instead.");
            var businesses = await EmailFamily.BusinessesAsync(db, root, ct);
            // Snapshot taken before linking, so the list built afterwards can be compared with it.
            // For example, if it holds {A} and the later list holds {A, B, C}, then B and C are
            // reported as added.
            before = [.. businesses.Select(f => f.Item1)];
        }

        // Now I am there: the waiting account is mine, and everything written for me moves onto it.
        using (CurrentCompanyAccessor.Push(invitation.BusinessId, invitation.ClientId))
        {
            // The prepared account must still be pending, not deleted and not merged. Otherwise
            // the invitation is treated as gone and nothing is saved.
            var waiting = await db.Users.FirstOrDefaultAsync(u => u.Id == invitation.UserId
                              && u.ClientId == invitation.ClientId && u.InvitePending
                              && !u.IsDeleted && u.MergedIntoId == null, ct);
            if (waiting is null)
                return Result.Failure<InvitationAcceptedDto>(GoneMessage);
            waiting.LinkTo(root.Id, email, now);
            waiting.AcceptInvitation();
            waiting.ModifiedBy = waiting.Username;
            invitation.Accept(now);
            // One save writes the account link and the accepted invitation together.
            await db.SaveChangesAsync(ct);
            // Logged only after the save has succeeded, under the invitation's business.
            await audit.LogAsync("Account", "Person", waiting.Id, AuditAction.Update,
                $"{waiting.FullName} accepted the invitation: joined the group", null, null, ct);
        }

        using (CurrentCompanyAccessor.Push())
        {
            var accounts = await EmailFamily.BusinessesAsync(db, root, ct);
            var after = accounts.Select(f => f.Item1).ToList();
            var added = after.Where(b => before.All(o => o.Id != b.Id)).Select(b => b.Id).ToList();
            // The group name is taken from the first added business. It falls back to "the group"
            // when nothing new appears.
            var group = after.FirstOrDefault(b => added.Contains(b.Id))?.Group ?? "the group";
            return Result.Success(new InvitationAcceptedDto(
                $"You've joined {group}. Its businesses are in your list now: "
                + "open them from the business name at the top of the menu.",
                after, added));
        }
    }
}

/// <summary>The invited person says no: nothing is theirs, nothing is met, the invitation closes.</summary>
public sealed class DeclineInvitationCommandHandler(
    IApplicationDbContext db, ICurrentUserService me, IAuditService audit)
    : IRequestHandler<DeclineInvitationCommand, Result>
{
    public async Task<Result> Handle(DeclineInvitationCommand request, CancellationToken ct)
    {
        // Any business of my group is where it is logged: it is my invitation, whoever sent it.
        var root = await MySignIn.RootAsync(db, me, ct);
        var email = root?.EmailKey;
        if (email is null)
            return Result.Failure("Confirm your email first: invitations come to it.");
        using var anyGroup = CurrentCompanyAccessor.Push();
        var invitation = await db.Invitations
            .FirstOrDefaultAsync(i => i.Id == request.Id && i.EmailKey == email, ct);
        // An unknown id is treated like a closed invitation. Nothing is saved or logged then, so
        // repeating a decline is harmless.
        if (invitation is null || !invitation.IsOpen(DateTime.UtcNow))
            return Result.Success();   // Already closed or answered: nothing more to say.
        invitation.Decline(DateTime.UtcNow);
        await db.SaveChangesAsync(ct);
        // The entry is recorded against the prepared account, not the signed-in one.
        await audit.LogAsync("Account", "Person", invitation.UserId, AuditAction.Update,
            "The invitation was declined", null, null, ct);
        return Result.Success();
    }
}
