/*
 * Cancels a pending invitation: Invitations.WaitingAsync finds the invited person, and then the
 * handler marks their open invitations cancelled and soft-deletes the person and their live
 * business access. It saves everything in one call and then writes a Delete audit entry.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Account;

// Taking the invitation back: the letter no longer opens, and the person and their
// business access are removed.

public sealed class CancelInvitationCommandHandler : IRequestHandler<CancelInvitationCommand, Result>
{
    private readonly IApplicationDbContext db;
    private readonly ICurrentUserService   me;
    private readonly IAuditService         audit;

    public CancelInvitationCommandHandler(
        IApplicationDbContext db, ICurrentUserService me, IAuditService audit)
    {
        this.db = db; this.me = me; this.audit = audit;
    }

    public async Task<Result> Handle(CancelInvitationCommand request, CancellationToken ct)
    {
        // A failed lookup is returned as it is, before any row is changed.
        var found = await Invitations.WaitingAsync(db, me, request.PersonId, ct);
        if (found.IsFailure)
            return Result.Failure(found.Error!);
        var (_, person) = found.Value;

        // The time is read once, so every letter cancelled here carries the same time.
        var now = DateTime.UtcNow;
        // Only letters that are neither accepted nor already cancelled are touched.
        foreach (var letter in await db.Invitations
            .Where(i => i.UserId == person.Id && i.AcceptedUtc == null && i.CancelledUtc == null)
            .ToListAsync(ct))
        {
            letter.Cancel(now);
        }

        person.IsDeleted   = true;
        person.ModifiedBy  = me.Username;

        // Rows already flagged deleted are skipped, so their ModifiedBy stays as it was.
        foreach (var access in await db.BusinessAccess
            .Where(a => a.UserId == person.Id && !a.IsDeleted).ToListAsync(ct))
        {
            access.IsDeleted  = true;
            access.ModifiedBy = me.Username;
        }

        // The audit entry below is written only after this save returns.
        await db.SaveChangesAsync(ct);

        await audit.LogAsync(
            "Account", "Person", person.Id, AuditAction.Delete,
            "Invitation to " + person.FullName + " cancelled", null, null, ct);

        return Result.Success();
    }
}
