/*
 * Lists which users hold which shop role in the current company, as pairs of user id and shop role
 * id. If no company can be resolved, the missing-company failure is returned. When
 * CurrentCompanyAccessor.ClientId is set, the rows come from BusinessAccess matched on BusinessId.
 * Otherwise they come from Users matched on CompanyId. Both paths drop deleted rows, rows with no
 * shop role and rows whose role is None.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using BusinessRole = Lornelor.Domain.Enums.UserRole;
using ApplicationRole = Lornelor.Domain.Enums.UserRole;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Auth.Roles;

public sealed class GetShopRoleAssignmentsQueryHandler
    : IRequestHandler<GetShopRoleAssignmentsQuery, Result<IReadOnlyList<ShopRoleAssignmentDto>>>
{
    private readonly IApplicationDbContext _db;

    public GetShopRoleAssignmentsQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<Result<IReadOnlyList<ShopRoleAssignmentDto>>> Handle(
        GetShopRoleAssignmentsQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<ShopRoleAssignmentDto>>();

        if (CurrentCompanyAccessor.ClientId is not null)
        {
            // The filter already excludes a null ShopRoleId, so the projection can use Value. A
            // company with no matches returns success with an empty list.
            var fromFirm = await _db.BusinessAccess.AsNoTracking()
                .Where(a => a.BusinessId == companyId && !a.IsDeleted
                    && a.ShopRoleId != null && a.Role != BusinessRole.None)
                .Select(a => new ShopRoleAssignmentDto(a.UserId, a.ShopRoleId!.Value))
                .ToListAsync(ct);
            return Result.Success<IReadOnlyList<ShopRoleAssignmentDto>>(fromFirm);
        }

        // These are the same filters as the BusinessAccess path, applied to Users, and Id serves
        // as the user id.
        var assignments = await _db.Users.AsNoTracking()
            .Where(u => u.CompanyId == companyId && !u.IsDeleted
                && u.ShopRoleId != null && u.Role != ApplicationRole.None)
            .Select(u => new ShopRoleAssignmentDto(u.Id, u.ShopRoleId!.Value))
            .ToListAsync(ct);
        return Result.Success<IReadOnlyList<ShopRoleAssignmentDto>>(assignments);
    }
}
