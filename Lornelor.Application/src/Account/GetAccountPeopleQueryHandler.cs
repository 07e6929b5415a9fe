using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Account;

/// <summary>
/// All the people in the caller's account, each with what they can do.
///
/// The same account manager the invite, change and remove rules use, so
/// what the page shows is what those rules permit — a manager is shown the
/// same people and the same abilities they are allowed.
/// </summary>
public sealed class GetAccountPeopleQueryHandler : IRequestHandler<GetAccountPeopleQuery,
    Result<IReadOnlyList<AccountPersonDto>>>
{
    private readonly IApplicationDbContext db;
    private readonly ICurrentUserService me;

    public GetAccountPeopleQueryHandler(IApplicationDbContext db, ICurrentUserService me)
    {
        this.db = db;
        this.me = me;
    }

    public async Task<Result<IReadOnlyList<AccountPersonDto>>> Handle(GetAccountPeopleQuery request, CancellationToken ct)
    {
        // On failure nothing is read, so no people leak without a manager to scope them.
        var manager = await AccountManager.ForAsync(db, me, ct);
        if (manager.IsFailure)
            return Result.Failure<IReadOnlyList<AccountPersonDto>>(manager.Error);

        // The output keeps this name order.
        var people = await db.Users.AsNoTracking()
            .Where(u => u.ClientId == manager.Value.ClientId
                && u.MergedIntoId == null
                && !u.IsDeleted
                // Olers staff are not part of any business's team — the team
                // is the business's own people, and theirs to manage.
                && !u.IsLornelorSupport
                && (request.IncludeInactive || u.IsActive))
            .OrderBy(u => u.FullName)
            .ToListAsync(ct);

        // What each person can reach, as far as this caller manages it.
        // ClientId narrows the read to this business first, so the lookup
        // only ever holds this business's people.
        var access = (await db.BusinessAccess.AsNoTracking()
                .Where(a => a.ClientId == manager.Value.ClientId && !a.IsDeleted)
                .ToListAsync(ct))
            .ToLookup(a => a.UserId);

        // Each person's most recent invitation, where there is one — an
        // account can have been invited more than once.
        var invitations = (await db.Invitations.AsNoTracking()
                .Where(i => i.ClientId == manager.Value.ClientId)
                .ToListAsync(ct))
            .GroupBy(i => i.UserId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(i => i.SentUtc).First());

        // Taken once so the lock, invite status and access-ended checks all judge every person at
        // the same instant.
        var now = DateTime.UtcNow;
        var dtos = new List<AccountPersonDto>();
        foreach (var person in people)
        {
            // A person with no access rows gets an empty list here, not an error.
            var reach = access[person.Id].ToList();
            // An owner's view is the person's whole reach. Any other manager sees only the
            // businesses they manage, so the access list on the page never shows a business
            // outside their own.
            var shownReach = manager.Value.IsOwner ? reach : reach.Where(a => manager.Value.Manages.ContainsKey(a.BusinessId)).ToList();

            // The account owner sees everyone. Any other manager sees the
            // members who have somewhere in business shown here.
            if (!manager.Value.IsOwner && (person.IsOwner || shownReach.Count == 0))
                continue;

            // CanChange is given the full reach, not the shown one, so whether a person can be
            // changed also counts businesses this manager cannot see. Invite status is null unless
            // the person has an invite pending and at least one invitation is on record.
            dtos.Add(new AccountPersonDto(
                person.Id,
                person.Username,
                person.FullName,
                person.Email,
                person.Mobile,
                person.Designation,
                person.Department,
                person.Cnic,
                person.IsOwner,
                person.IsActive,
                person.LockedUntil is { } until && until > now,
                person.MustChangePassword,
                person.LastLoginOn,
                shownReach.Select(a => new BusinessAccessDto(a.BusinessId, a.Role, a.ShopRoleId, a.IsActive, a.PartyLimitsJson)).ToList(),
                manager.Value.CanChange(person, reach),
                person.IsVisiting,
                person.AccessUntil,
                person.InvitePending && invitations.TryGetValue(person.Id, out var latest) ? latest.Status(now) : null,
                person.SignsInWithEmail,
                person.AccessEnded(now)));
        }

        return Result.Success<IReadOnlyList<AccountPersonDto>>(dtos);
    }
}
