/*
 * Handles shop roles through MediatR: reading the signed-in user's role, creating or updating a
 * role, and deleting one. Save and Delete first pass ShopRoleMapping.DenyManage and the
 * TenantScope company check, and they look roles up only through ShopRoleMapping.Mine for that
 * company. CurrentCompanyAccessor.ClientId chooses between BusinessAccess and Users when reading a
 * role, and it attaches new roles to the client. After SaveChangesAsync, each write logs an audit
 * entry with snapshots of Name, Menus, Actions and LimitsJson.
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

public sealed class GetMyShopRoleQueryHandler : IRequestHandler<GetMyShopRoleQuery, Result<ShopRoleDto?>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetMyShopRoleQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result<ShopRoleDto?>> Handle(GetMyShopRoleQuery request, CancellationToken ct)
    {
        if (!_currentUser.UserId.HasValue) return Result.Failure<ShopRoleDto?>("Please sign in again.");
        var userId = _currentUser.UserId.Value;

        // With ClientId set, an owner or a user without CompanyId gets null. Anyone else takes
        // ShopRoleId from their active, non-deleted BusinessAccess row in that company. Without
        // ClientId it is read from the user's own Users row. In all cases, no matching row also
        // gives null.
        var roleId = CurrentCompanyAccessor.ClientId is not null
            ? !_currentUser.IsOwner && _currentUser.CompanyId.HasValue
                ? await _db.BusinessAccess.AsNoTracking()
                    .Where(a => a.UserId == userId && a.BusinessId == _currentUser.CompanyId.Value
                        && a.IsActive && !a.IsDeleted && a.Role != BusinessRole.None)
                    .Select(a => a.ShopRoleId).FirstOrDefaultAsync(ct)
                : null
            : await _db.Users.AsNoTracking()
                .Where(u => u.Id == userId && u.Role != ApplicationRole.None)
                .Select(u => u.ShopRoleId).FirstOrDefaultAsync(ct);
        // Having no assigned role is a success with a null value, not a failure.
        if (roleId is null) return Result.Success<ShopRoleDto?>(null);

        // A role that is deleted or inactive is reported the same as no role, as success with
        // null.
        var role = await _db.ShopRoles.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == roleId && !r.IsDeleted && r.IsActive, ct);
        return Result.Success(role is null ? null : ShopRoleMapping.ToDto(role));
    }
}

public sealed class SaveShopRoleCommandHandler : IRequestHandler<SaveShopRoleCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditService _audit;

    public SaveShopRoleCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, IAuditService audit)
    {
        _db = db;
        _currentUser = currentUser;
        _audit = audit;
    }

    public async Task<Result<Guid>> Handle(SaveShopRoleCommand request, CancellationToken ct)
    {
        var denied = ShopRoleMapping.DenyManage(_currentUser);
        if (denied is not null) return Result.Failure<Guid>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<Guid>();

        // A null or whitespace-only name becomes empty and is rejected.
        var name = request.Name?.Trim() ?? "";
        if (name.Length == 0) return Result.Failure<Guid>("Enter a name for the role.");

        // Administrator always has full access, so a role
        // called that could never work.
        if (string.Equals(name, "Administrator", StringComparison.OrdinalIgnoreCase))
            return Result.Failure<Guid>("Administrator is built in and always has full access. "
                + "Choose another name.");

        // "Admin" is blocked only when creating (Id is null). Renaming an existing role to it is
        // not caught here.
        if (request.Id is null && string.Equals(name, "Admin", StringComparison.OrdinalIgnoreCase))
            return Result.Failure<Guid>("For full access, choose \"Administrator (full access)\" for the "
                + "person on Team Members. Give this role another name.");

        // This duplicate check ignores case within the company and skips the role being edited. On
        // create, request.Id is null, so every role is compared, and "cashier" clashes with an
        // existing "Cashier".
        var lower = name.ToLower();
        if (await ShopRoleMapping.Mine(_db.ShopRoles, companyId).AnyAsync(
            r => !r.IsDeleted && r.Id != request.Id && r.Name.ToLower() == lower, ct))
            return Result.Failure<Guid>($"There's already a role called {name}.");

        var by = _currentUser.Username;
        object? before = null;
        ShopRole role;
        if (request.Id is { } id)
        {
            // An Id that is missing, deleted or from another company throws instead of returning a
            // failure.
            role = await ShopRoleMapping.Mine(_db.ShopRoles, companyId)
                       .FirstOrDefaultAsync(r => r.Id == id && !r.IsDeleted, ct)
                   ?? throw new InvalidOperationException("That role no longer exists.");
            // This snapshot is taken before Update so the audit keeps the old values. When it is
            // non-null, it also marks the update path for limits and the audit message.
            before = new { role.Name, role.Menus, role.Actions, role.LimitsJson };
            role.Update(name, request.Menus, request.Actions, by);
        }
        else
        {
            role = new ShopRole(companyId, name, request.Menus, request.Actions, by);
            // When a client context is active, a new role joins that client.
            if (CurrentCompanyAccessor.ClientId is { } here) role.JoinClient(here, by);
            _db.ShopRoles.Add(role);
        }

        // Limits only get written when the request carries them or the role is new;
        // otherwise whatever is already stored is kept.
        if (request.Limits is not null || before is null)
            role.SetLimits((request.Limits ?? RoleLimits.None).ToJson(), by);

        // The audit entry is written only after the save succeeds.
        await _db.SaveChangesAsync(ct);
        await _audit.LogAsync("Team", "Role", role.Id,
            request.Id is null ? AuditAction.Created : AuditAction.Updated,
            $"Role {role.Name} {(before is null ? "created" : "changed")}",
            before, new { role.Name, role.Menus, role.Actions, role.LimitsJson }, ct);
        return Result.Success(role.Id);
    }
}

public sealed class DeleteShopRoleCommandHandler : IRequestHandler<DeleteShopRoleCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditService _audit;

    public DeleteShopRoleCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, IAuditService audit)
    {
        _db = db;
        _currentUser = currentUser;
        _audit = audit;
    }

    public async Task<Result> Handle(DeleteShopRoleCommand request, CancellationToken ct)
    {
        var denied = ShopRoleMapping.DenyManage(_currentUser);
        if (denied is not null) return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        var role = await ShopRoleMapping.Mine(_db.ShopRoles, companyId)
            .FirstOrDefaultAsync(r => r.Id == request.Id && !r.IsDeleted, ct);
        // A role that is missing or already deleted returns success, so deleting it again does
        // nothing and does not fail.
        if (role is null) return Result.Success();

        // This is called with the role id before the role is removed, and both come before this
        // method's single SaveChangesAsync.
        await ShopRoleMapping.TakeAwayAsync(_db, companyId, role.Id, _currentUser.Username, ct);
        _db.ShopRoles.Remove(role);
        await _db.SaveChangesAsync(ct);
        // The old snapshot goes in as "before" and null as "after", since the role no longer
        // exists.
        await _audit.LogAsync("Team", "Role", role.Id, AuditAction.Deleted,
            $"Role {role.Name} deleted",
            new { role.Name, role.Menus, role.Actions, role.LimitsJson }, null, ct);
        return Result.Success();
    }
}
