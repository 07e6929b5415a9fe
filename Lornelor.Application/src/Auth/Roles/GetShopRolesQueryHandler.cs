/*
 * Returns the current tenant's shop roles as DTOs, sorted by name. Handle first resolves the
 * company from TenantScope and fails early when none is set, then narrows the roles through Mine
 * before mapping each one with ToDto.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Auth.Roles;

public sealed class GetShopRolesQueryHandler : IRequestHandler<GetShopRolesQuery, Result<IReadOnlyList<ShopRoleDto>>>
{
    private readonly IApplicationDbContext _db;

    public GetShopRolesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<ShopRoleDto>>> Handle(GetShopRolesQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<ShopRoleDto>>();
        // IncludeDeleted turns off the global query filters so soft-deleted roles come back too.
        // Otherwise only roles with IsDeleted false are returned.
        var roles = request.IncludeDeleted
            ? await _db.ShopRoles.IgnoreQueryFilters().AsNoTracking().Mine(companyId).OrderBy(r => r.Name).ToListAsync(ct)
            : await _db.ShopRoles.AsNoTracking().Mine(companyId).Where(r => !r.IsDeleted).OrderBy(r => r.Name).ToListAsync(ct);
        return Result.Success<IReadOnlyList<ShopRoleDto>>(roles.Select(r => r.ToDto()).ToList());
    }
}
