/*
 * Returns the users who can be picked as collectors in the active company. The active company and
 * the signed-in user id are resolved first, and a missing one becomes a failure Result. A user
 * with the CanManageCompany permission gets active Supervisors and Managers plus themselves, with
 * the current user first and the rest by name. Any other user gets only their own record. Each
 * option carries a Display label, either "(You)" or the role name in brackets.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public record GetCollectorsQuery : IRequest<Result<IReadOnlyList<CollectorOptionDto>>>;

public sealed record CollectorOptionDto(
    Guid UserId,
    string FullName,
    string Username,
    UserRole Role,
    string Display);

public sealed class GetCollectorsQueryHandler
    : IRequestHandler<GetCollectorsQuery, Result<IReadOnlyList<CollectorOptionDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public GetCollectorsQueryHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result<IReadOnlyList<CollectorOptionDto>>> Handle(
        GetCollectorsQuery request, CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company == null)
            return Result.Failure<IReadOnlyList<CollectorOptionDto>>(
                "No active company for this account. Please sign in again.");

        // A null UserId fails the pattern match, so the caller gets "Not authenticated." and no
        // query runs.
        if (_currentUser.UserId is not Guid currentUserId)
            return Result.Failure<IReadOnlyList<CollectorOptionDto>>("Not authenticated.");

        // CanManageCompany → active users of the company, current user first.
        if (_currentUser.HasPermission("CanManageCompany"))
        {
            // The current user is listed whatever their role, but only while active and not
            // deleted. Support accounts are always left out. The sort key gives 0 to the current
            // user and 1 to everyone else, so they come first; for example, a caller named Zed
            // sorts ahead of Ann.
            var all = await _context.Users
                .AsNoTracking()
                .Where(u => u.CompanyId == company.Id && !u.IsDeleted
                            && !u.IsLornelorSupport && u.IsActive
                            && (u.Id == currentUserId
                                || u.Role == UserRole.Supervisor
                                || u.Role == UserRole.Manager))
                .OrderBy(u => u.Id == currentUserId ? 0 : 1)
                .ThenBy(u => u.FullName)
                .Select(u => new CollectorOptionDto(u.Id, u.FullName, u.Username, u.Role,
                    u.Id == currentUserId ? u.FullName + " (You)" : u.FullName + " (" + u.Role.ToString() + ")"))
                .ToListAsync(cancellationToken);
            return Result.Success<IReadOnlyList<CollectorOptionDto>>(all);
        }

        // Otherwise: only the authenticated user themselves.
        var self = await _context.Users.AsNoTracking()
            .Where(u => u.Id == currentUserId && u.CompanyId == company.Id && !u.IsDeleted)
            .Select(u => new CollectorOptionDto(u.Id, u.FullName, u.Username, u.Role,
                u.FullName + " (" + u.Role.ToString() + ")"))
            .FirstOrDefaultAsync(cancellationToken);

        // A user with no record in this company, or a deleted one, gets a failure and not an empty
        // list. Unlike the manager branch, this one does not check IsActive.
        if (self == null)
            return Result.Failure<IReadOnlyList<CollectorOptionDto>>("Current user not found.");

        return Result.Success<IReadOnlyList<CollectorOptionDto>>([self]);
    }
}
