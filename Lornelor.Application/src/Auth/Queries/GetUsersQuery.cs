using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Auth.Queries;

public record GetUsersQuery(
    string? SearchTerm = null,
    UserRole? RoleFilter = null,
    bool IncludeInactive = false,
    int Page = 1,
    int PageSize = 20
) : IRequest<Result<PagedResult<UserDto>>>;

public sealed class GetUsersQueryHandler(
    IApplicationDbContext context,
    ICurrentUserService currentUser
) : IRequestHandler<GetUsersQuery, Result<PagedResult<UserDto>>>
{
    public async Task<Result<PagedResult<UserDto>>> Handle(GetUsersQuery request, CancellationToken cancellationToken)
    {
        // Checked before any database query is built.
        if (!currentUser.HasPermission("CanManageUsers"))
            return Result.Failure<PagedResult<UserDto>>("You do not have permission to view users.");

        var query = context.Users.AsNoTracking()
            .Where(u => !u.IsDeleted && !u.IsLornelorSupport);
        if (!currentUser.CompanyId.HasValue || currentUser.CompanyId.Value == Guid.Empty)
            return Result.Failure<PagedResult<UserDto>>("Your session is not linked to a company.");
        var companyId = currentUser.CompanyId.Value;

        // ── One login, many companies: when a client's data view is selected, list everyone
        //    who can log into THIS company. Without a client, only the users whose company
        //    is this one are listed.
        if (CurrentCompanyAccessor.ClientId is { } accountId)
        {
            // Both client branches replace the base query, so each repeats the support-user
            // exclusion.
            if (!request.IncludeInactive)
            {
                // People with a membership in this company.
                query = AccountAccess.PeopleOf(context, companyId).AsNoTracking()
                    .Where(u => !u.IsLornelorSupport);
            }
            else
            {
                // Everyone of this client who is not merged into another login: owners, and
                // people holding a membership here.
                query = context.Users.AsNoTracking()
                    .Where(u => !u.IsDeleted && !u.IsLornelorSupport &&
                                u.MergedIntoId == null &&
                                u.ClientId == accountId &&
                                (u.IsOwner || context.BusinessAccess.Any(a =>
                                    a.UserId == u.Id && a.BusinessId == companyId && !a.IsDeleted)));
            }
        }
        else
        {
            query = query.Where(u => u.CompanyId == companyId);
        }

        // Each person's role in this company; a listed person without one is shown as inactive.
        var rolesHere = CurrentCompanyAccessor.ClientId.HasValue
            ? (await AccountAccess.PeopleInAsync(context, companyId, cancellationToken))
                .ToDictionary(p => p.Id, p => p.Role)
            : null;

        // This applies in every view, so listed people must also be active themselves.
        if (!request.IncludeInactive)
            query = query.Where(u => u.IsActive);

        // A blank or whitespace-only term adds no search filter.
        if (!string.IsNullOrWhiteSpace(request.SearchTerm))
        {
            var term = request.SearchTerm.Trim().ToLower();
            query = query.Where(u =>
                u.Username.Contains(term) ||
                u.FullName.Contains(term) ||
                u.Email.Contains(term));
        }

        if (request.RoleFilter.HasValue)
        {
            // Under a group the filter reads the role each person holds here, as the list shows it.
            var withRole = rolesHere?.Where(r => r.Value == request.RoleFilter.Value).Select(r => r.Key).ToList();
            query = withRole is null
                ? query.Where(u => u.Role == request.RoleFilter.Value)
                : query.Where(u => withRole.Contains(u.Id));
        }

        // Counted after every filter but before paging, so the total covers all pages.
        var total = await query.CountAsync(cancellationToken);

        // Sorting before Skip keeps pages in one order. Page 3 with PageSize 20 skips 40 rows and
        // returns rows 41 to 60.
        var users = await query
            .OrderBy(u => u.FullName)
            .Skip((request.Page - 1) * request.PageSize)
            .Take(request.PageSize)
            .Select(u => new UserDto(
                u.Id, u.Username, u.FullName, u.Email,
                u.Role, u.Role.ToString(),
                u.IsActive,
                u.LockedUntil.HasValue && u.LockedUntil.Value > DateTime.UtcNow,
                u.LastLoginOn, u.CreatedOn,
                u.Mobile, u.Designation, u.Department, u.Cnic, u.ProfileImage))
            .ToListAsync(cancellationToken);

        // Only the rows of this page are remapped, so the total stays as counted. Someone with a
        // role here shows that role instead of their own. Anyone else is marked inactive,
        // including owners without a membership.
        if (rolesHere != null)
        {
            users = users
                .Select(u => rolesHere.TryGetValue(u.Id, out var role)
                    ? u with { Role = role, RoleName = role.ToString() }
                    : u with { IsActive = false })
                .ToList();
        }

        return Result.Success(new PagedResult<UserDto>(users, total, request.Page, request.PageSize));
    }
}
