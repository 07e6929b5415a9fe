/*
 * Builds the list of people a document can be passed to for checking. The handler needs a company
 * id from TenantScope. It then loads people either across the whole client account or through
 * AccountAccess.PeopleInAsync for that company, and projects both sources into the same shape.
 * Finally it drops the caller, sorts by name and maps each person to a ColleagueDto with display
 * fallbacks.
 */
using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Verification;

/// <summary>A colleague a record can be sent for verification to.</summary>
public sealed record ColleagueDto(Guid Id, string FullName, string Role, bool HasEmail);

/// <summary>
/// The colleagues a document can be sent for verification to — the active people in the
/// business (or the whole account), excluding the person asking.
/// </summary>
public sealed record GetColleaguesQuery(bool WholeAccount = false) : IRequest<Result<IReadOnlyList<ColleagueDto>>>;

public sealed class GetColleaguesQueryHandler
    : IRequestHandler<GetColleaguesQuery, Result<IReadOnlyList<ColleagueDto>>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetColleaguesQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result<IReadOnlyList<ColleagueDto>>> Handle(GetColleaguesQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<ColleagueDto>>();

        var me = _currentUser.UserId;

        // The account-wide query runs only when WholeAccount is set and
        // CurrentCompanyAccessor.ClientId has a value; otherwise the company list is used even if
        // WholeAccount was requested. In that query owners are reported with the Owner role
        // whatever their stored Role.
        var people = request.WholeAccount && CurrentCompanyAccessor.ClientId is { } account
            ? await _db.Users.AsNoTracking()
                .Where(u => u.ClientId == account
                            && u.MergedIntoId == null
                            && u.IsActive
                            && !u.IsDeleted
                            && !u.IsLornelorSupport)
                .Select(u => new
                {
                    u.Id, u.FullName, u.Username, Role = u.IsOwner ? UserRole.Owner : u.Role, u.Designation, u.Email
                })
                .ToListAsync(ct)
            : (await AccountAccess.PeopleInAsync(_db, companyId, ct))
                .Select(u => new { u.Id, u.FullName, u.Username, u.Role, u.Designation, u.Email })
                .ToList();

        // A null caller id removes nobody. Sorting uses the raw FullName, before the Username
        // fallback below, and ties fall back to Username.
        var colleagues = people
            // The person asking can't send a document to themselves.
            .Where(u => me is null || u.Id != me)
            .OrderBy(u => u.FullName).ThenBy(u => u.Username)
            .ToList();

        // For example, a blank FullName with Username "jdoe" displays "jdoe", and an owner shows
        // "Administrator" whatever its Designation. HasEmail needs a non-blank email containing
        // '@'.
        var result = colleagues
            .Select(u => new ColleagueDto(
                u.Id,
                string.IsNullOrWhiteSpace(u.FullName) ? u.Username : u.FullName!.Trim(),
                u.Role == UserRole.Owner
                    ? "Administrator"
                    : string.IsNullOrWhiteSpace(u.Designation) ? "Team member" : u.Designation!.Trim(),
                !string.IsNullOrWhiteSpace(u.Email) && u.Email!.Contains('@')))
            .ToList();

        return Result.Success<IReadOnlyList<ColleagueDto>>(result);
    }
}
