using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Shared.Contracts;

namespace Lornelor.Application.Features.Auth;

/// <summary>All of the CALLER's groups, for the front end's group list. Each row carries the group's
/// name, its businesses and whether the caller is a plain member there.
///
/// Only one email's own groups are returned, and nothing of anyone else's. A person with no email is one
/// group. A person who signs in with an email gets one row per active person of that email's family
/// who belongs to a group.</summary>
public sealed class GetMyGroupsQueryHandler(
    IApplicationDbContext db,
    ICurrentUserService me) : IRequestHandler<GetMyGroupsQuery, Result<IReadOnlyList<MyGroupDto>>>
{
    public async Task<Result<IReadOnlyList<MyGroupDto>>> Handle(GetMyGroupsQuery request, CancellationToken ct)
    {
        if (me.UserId is not { } myId)
            return Result.Failure<IReadOnlyList<MyGroupDto>>("Please sign in again.");

        // Groups belong to different tenants, so the caller and the family are read under none.
        using var anyGroup = CurrentCompanyAccessor.Push(null, null);
        var caller = await db.Users.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == myId && !u.IsDeleted, ct);
        if (caller is null)
            return Result.Failure<IReadOnlyList<MyGroupDto>>("Please sign in again.");

        IReadOnlyList<Lornelor.Domain.Entities.ApplicationUser> people = caller.SignsInWithEmail
            ? await EmailFamily.PeopleAsync(db, caller, ct)
            : [caller];

        var list = new List<MyGroupDto>();
        // Skipping people without a group makes ClientId!.Value below non-null.
        foreach (var person in people.Where(p => p.ClientId is not null && p.IsActive))
        {
            var businesses = await AccountAccess.BusinessesAsync(db, person, ct);
            // The name falls back from the first business's group to the stored group name, then
            // to "Group".
            var name = businesses.FirstOrDefault()?.Group
                       ?? await db.Clients.AsNoTracking()
                           .Where(c => c.Id == person.ClientId)
                           .Select(c => c.Name)
                           .FirstOrDefaultAsync(ct)
                       ?? "Group";
            list.Add(new MyGroupDto(
                person.ClientId!.Value,
                name,
                businesses.Count == 0 ? "—" : string.Join(", ", businesses.Select(b => b.Name)),
                !person.IsOwner && businesses.Count > 0));
        }

        return Result.Success<IReadOnlyList<MyGroupDto>>(list);
    }
}
