/*
 * Lets the signed-in user leave a group: it finds their account in that group, refuses owners,
 * then deactivates every active access entry that account holds and writes an audit entry. The
 * lookups run inside a scope pushed with no company. The changes run inside a scope pushed with
 * the group's company and client id. Each scope ends with its using block.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth;

public sealed class LeaveGroupCommandHandler : IRequestHandler<LeaveGroupCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _me;
    private readonly IAuditService _audit;

    public LeaveGroupCommandHandler(IApplicationDbContext db, ICurrentUserService me, IAuditService audit)
    {
        _db = db; _me = me; _audit = audit;
    }

    public async Task<Result> Handle(LeaveGroupCommand request, CancellationToken ct)
    {
        if (_me.UserId is not { } me)
            return Result.Failure("Please sign in again.");

        ApplicationUser? person;
        Guid companyId;
        using (CurrentCompanyAccessor.Push(null, null))
        {
            var user = await _db.Users.AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == me && !u.IsDeleted, ct);
            if (user is null) return Result.Failure("Please sign in again.");

            var family = user.SignsInWithEmail
                ? await EmailFamily.PeopleAsync(_db, user, ct)
                : new List<ApplicationUser> { user };

            // Only an account whose ClientId matches the requested group counts. For an email
            // sign-in the candidates come from EmailFamily; otherwise the signed-in user is the
            // only candidate.
            person = family.FirstOrDefault(p => p.ClientId == request.ClientId);
            companyId = await _db.Companies.AsNoTracking()
                .Where(c => c.ClientId == request.ClientId)
                .Select(c => c.Id)
                .FirstOrDefaultAsync(ct);
        }

        if (person is null)
            return Result.Failure("You don't work in that group.");

        // Owners are refused before any change is made, so an owner's access stays as it was.
        if (person.IsOwner)
            return Result.Failure("You're an owner of that group. Another owner must remove you as owner first.");

        using (CurrentCompanyAccessor.Push(companyId, request.ClientId))
        {
            var entries = await _db.BusinessAccess
                .Where(a => a.UserId == person.Id && a.IsActive && !a.IsDeleted)
                .ToListAsync(ct);
            // Entries are deactivated, not deleted, under the leaving person's username. If none
            // are found, the save still runs and the audit entry is still written.
            foreach (var entry in entries)
                entry.SetActive(false, person.Username);

            await _db.SaveChangesAsync(ct);

            await _audit.LogAsync(
                "Account", "Person", person.Id, AuditAction.Update,
                $"{person.FullName} left the group (their access to its businesses ended)",
                ct: ct);
        }

        return Result.Success();
    }
}
