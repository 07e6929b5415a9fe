/*
 * Defines the user and paging records and a MediatR handler that returns one user's detail record.
 * The handler checks permission first, then filters users by id, deletion, support flag and the
 * caller's company or client scope. It then projects the matching row straight into the detail
 * record in the query. When a client is set and the caller has a company, it replaces the role and
 * active flag with the person's standing in that company.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth.Queries;

// ===========================================================================
//  User DTO
// ===========================================================================
public sealed record UserDto(
    Guid Id,
    string Username,
    string FullName,
    string Email,
    UserRole Role,
    string RoleName,
    bool IsActive,
    bool IsLocked,
    DateTime? LastLoginOn,
    DateTime CreatedOn,
    string? Mobile = null,
    string? Designation = null,
    string? Department = null,
    string? Cnic = null,
    string? ProfileImage = null
);

/// <summary>
/// Paging metadata is derived from TotalCount and PageSize, so callers only supply those and the
/// current page.
/// </summary>
public sealed record PagedResult<T>(
    IReadOnlyList<T> Items,
    int TotalCount,
    int Page,
    int PageSize)
{
    /// <summary>
    /// Rounds up so a partial last page counts, e.g. 45 items at 20 per page gives 2.25, which
    /// becomes 3 pages; zero items gives 0 pages.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling(TotalCount / (double)PageSize);
    public bool HasPreviousPage => Page > 1;
    public bool HasNextPage => Page < TotalPages;
    public bool IsFirstPage => Page == 1;
    /// <summary>
    /// Uses &gt;= so an empty result, where TotalPages is 0, still reports page 1 as the last page.
    /// </summary>
    public bool IsLastPage => Page >= TotalPages;
}

// ===========================================================================
//  Get User By ID Query
// ===========================================================================
public record GetUserByIdQuery(Guid UserId) : IRequest<Result<UserDetailDto>>;

/// <summary>
/// Depends on the caller's identity for both the permission check and the scope filter, so it must
/// run with a current user available.
/// </summary>
public sealed class GetUserByIdQueryHandler : IRequestHandler<GetUserByIdQuery, Result<UserDetailDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public GetUserByIdQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result<UserDetailDto>> Handle(
        GetUserByIdQuery request,
        CancellationToken cancellationToken)
    {
        // ── permission: any user may view their own record ────────────────────
        // To view another user's record the caller needs CanManageUsers
        var isOwnRecord = request.UserId == _currentUser.UserId;

        // Viewing your own record skips the permission check entirely.
        if (!isOwnRecord && !_currentUser.HasPermission("CanManageUsers"))
            return Result.Failure<UserDetailDto>("You do not have permission to view this user.");

        // ── fetch user ────────────────────────────────────────────────────────
        var query = _context.Users
            .AsNoTracking()
            .Where(u =>
                u.Id == request.UserId &&
                !u.IsDeleted &&
                !u.IsLornelorSupport);

        // Must belong to caller's company, be the caller, or share the caller's client
        query = query.Where(u =>
            _currentUser.CompanyId == null ||
            u.CompanyId == _currentUser.CompanyId ||
            u.Id == _currentUser.UserId ||
            (u.ClientId != null &&
             u.ClientId == _currentUser.ClientId));

        // IsLocked is true only while LockedUntil lies in the future; an expired lock reads as
        // unlocked while LockedUntil is still returned.
        var userDetail = await query
            .Select(u => new UserDetailDto(
                u.Id,
                u.Username,
                u.FullName,
                u.Email,
                u.Role,
                u.Role.ToString(),
                u.IsActive,
                u.LockedUntil.HasValue && u.LockedUntil.Value > DateTime.UtcNow,
                u.FailedLoginAttempts,
                u.LastLoginOn,
                u.LockedUntil,
                u.Permissions,
                u.CreatedOn,
                u.CreatedBy,
                u.ModifiedOn,
                u.ModifiedBy))
            .FirstOrDefaultAsync(cancellationToken);

        // A missing, deleted, support or out-of-scope user all produce this same message.
        if (userDetail is null)
            return Result.Failure<UserDetailDto>("User not found.");

        // Under a group the role and the switch are the person's in this business, as the users list shows them.
        if (CurrentCompanyAccessor.ClientId.HasValue && _currentUser.CompanyId is { } here)
        {
            // Looks the user up in the list returned for the caller's current company.
            var person = (await AccountAccess.PeopleInAsync(_context, here, cancellationToken)).FirstOrDefault(p => p.Id == userDetail.Id);
            // A user absent from that company's list is shown as inactive; otherwise role and role
            // name come from that list.
            userDetail = person is null ? userDetail with { IsActive = false } : userDetail with { Role = person.Role, RoleName = person.Role.ToString() };
        }

        return Result.Success(userDetail);
    }
}
