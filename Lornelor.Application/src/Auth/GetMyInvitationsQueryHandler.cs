using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Auth;

/// <summary>The invitations still open for the caller's own email, newest first: one row per
/// business, each with its group, who sent it and until when it can be answered. Invitations
/// are read under no tenant at all, since each comes from another group.</summary>
public sealed class GetMyInvitationsQueryHandler(
    IApplicationDbContext db,
    ICurrentUserService me) : IRequestHandler<GetMyInvitationsQuery, Result<IReadOnlyList<MyInvitationDto>>>
{
    public async Task<Result<IReadOnlyList<MyInvitationDto>>> Handle(GetMyInvitationsQuery request, CancellationToken ct)
    {
        if (me.UserId is null)
            return Result.Failure<IReadOnlyList<MyInvitationDto>>("Please sign in again.");

        // Invitations come to a confirmed email; without one there is nothing to show.
        var root = await MySignIn.RootAsync(db, me, ct);
        var email = root?.EmailKey;
        if (email is null)
            return Result.Success<IReadOnlyList<MyInvitationDto>>(Array.Empty<MyInvitationDto>());

        var now = DateTime.UtcNow;
        using var anyGroup = CurrentCompanyAccessor.Push(null, null);
        var invitations = await db.Invitations.AsNoTracking()
            .Where(i => i.EmailKey == email && i.AcceptedUtc == null && i.DeclinedUtc == null
                        && i.CancelledUtc == null && i.UntilUtc > now)
            .OrderByDescending(i => i.SentUtc)
            .ToListAsync(ct);

        var list = new List<MyInvitationDto>();
        foreach (var i in invitations)
        {
            // The same account AcceptInvitationCommandHandler takes over: still waiting, not removed.
            var waiting = await db.Users.AsNoTracking()
                .Where(u => u.Id == i.UserId && u.ClientId == i.ClientId && u.InvitePending
                            && !u.IsDeleted && u.MergedIntoId == null)
                .Select(u => new { u.IsVisiting, u.AccessUntil })
                .FirstOrDefaultAsync(ct);
            if (waiting is null)
                continue;

            var group = await db.Clients.AsNoTracking()
                .Where(c => c.Id == i.ClientId).Select(c => c.Name).FirstOrDefaultAsync(ct);
            var business = await db.Companies.AsNoTracking()
                .Where(c => c.Id == i.BusinessId).Select(c => c.Name).FirstOrDefaultAsync(ct);

            list.Add(new MyInvitationDto(
                i.Id,
                string.IsNullOrWhiteSpace(group) ? "Group" : group,
                i.InvitedBy,
                business ?? "—",
                waiting.IsVisiting,
                waiting.AccessUntil,
                i.UntilUtc));
        }

        return Result.Success<IReadOnlyList<MyInvitationDto>>(list);
    }
}
