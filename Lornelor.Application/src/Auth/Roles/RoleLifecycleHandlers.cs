using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth.Roles;

/// <summary>
/// Switch a role on or off. Switched off, every team member who holds it falls back to their
/// base role's access right away — and switched back on, they have it again. Nothing is cleared,
/// which is the whole point: an owner turns a role off for a quiet season without re-doing the
/// access.
/// </summary>
public sealed class SetShopRoleActiveCommandHandler
    : IRequestHandler<SetShopRoleActiveCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditService _audit;

    public SetShopRoleActiveCommandHandler(
        IApplicationDbContext db, ICurrentUserService currentUser, IAuditService audit)
    {
        _db = db;
        _currentUser = currentUser;
        _audit = audit;
    }

    public async Task<Result> Handle(SetShopRoleActiveCommand request, CancellationToken ct)
    {
        var denied = ShopRoleMapping.DenyManage(_currentUser);
        if (denied is not null) return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        // Deleted roles count as missing here; bringing one back goes through restore instead.
        var role = await ShopRoleMapping.Mine(_db.ShopRoles, companyId)
            .FirstOrDefaultAsync(r => r.Id == request.Id && !r.IsDeleted, ct);
        if (role is null) return Result.Failure("That role no longer exists.");

        // No save and no audit entry when the role already has the requested state, so repeating
        // the request changes nothing.
        if (role.IsActive == request.Active) return Result.Success();   // already where we want it

        // The acting user is recorded by id, falling back to the username when there is no id.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // Switching off hands the access back to base roles: every member who holds this role
        // has that grant deactivated. It stays on their record, so switching the role back on
        // restores the same access — which is why this is a switch and not a delete.
        var members = request.Active
            ? 0
            : await _db.Users.CountAsync(u => u.CompanyId == companyId && u.ShopRoleId == role.Id, ct)
              + await _db.BusinessAccess.CountAsync(a => a.ShopRoleId == role.Id && !a.IsDeleted, ct);

        role.SetActive(request.Active, userId);
        // The audit entry is written only after this save. If the save throws, nothing is logged.
        await _db.SaveChangesAsync(ct);

        // The before and after values hold the switch state. For example, switching off logs
        // Switch going from true to false.
        await _audit.LogAsync(
            "Team", "Role", role.Id, AuditAction.Updated,
            request.Active
                ? $"Role {role.Name} switched on"
                : $"Role {role.Name} switched off ({members} team member(s) back to their base access)",
            new { Switch = !request.Active }, new { Switch = request.Active }, ct);
        return Result.Success();
    }
}

/// <summary>
/// Bring a soft-deleted role back. Restoring is never silent: if a role with the
/// same name has since been created, the owner is told to rename that one first.
/// </summary>
public sealed class RestoreShopRoleCommandHandler
    : IRequestHandler<RestoreShopRoleCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditService _audit;

    public RestoreShopRoleCommandHandler(
        IApplicationDbContext db, ICurrentUserService currentUser, IAuditService audit)
    {
        _db = db;
        _currentUser = currentUser;
        _audit = audit;
    }

    public async Task<Result> Handle(RestoreShopRoleCommand request, CancellationToken ct)
    {
        var denied = ShopRoleMapping.DenyManage(_currentUser);
        if (denied is not null) return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        // Look past the soft-delete filter — this role is precisely the one that is deleted.
        var role = await ShopRoleMapping.Mine(_db.ShopRoles.IgnoreQueryFilters(), companyId)
            .FirstOrDefaultAsync(r => r.Id == request.Id, ct);
        if (role is null) return Result.Failure("That role no longer exists.");
        // Restoring a role that is not deleted succeeds without saving or auditing anything.
        if (!role.IsDeleted) return Result.Success();

        // Names compare without case, so restoring "Cashier" is refused while "cashier" is live.
        // Only non-deleted roles count, and the role being restored is still deleted here, so it
        // cannot match itself.
        var key = role.Name.ToLower();
        var nameTaken = await ShopRoleMapping.Mine(_db.ShopRoles, companyId)
            .AnyAsync(r => !r.IsDeleted && r.Name.ToLower() == key, ct);
        if (nameTaken)
            return Result.Failure(
                $"There is already a role called {role.Name}. Rename that one first.");

        role.Restore(_currentUser.UserId?.ToString() ?? _currentUser.Username);
        await _db.SaveChangesAsync(ct);

        // It returns switched off — exactly as it left — so the owner decides consciously whether
        // the team gets it back.
        await _audit.LogAsync(
            "Team", "Role", role.Id, AuditAction.Updated,
            $"Role {role.Name} brought back (switched off)",
            new { Restored = true }, new { Restored = false }, ct);
        return Result.Success();
    }
}
