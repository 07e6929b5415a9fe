using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth.Roles;

/// <summary>Mapeo + helpers compartidos por los roles del comercio.</summary>
internal static class ShopRoleMapping
{
    public static ShopRoleDto ToDto(this ShopRole r) => new(r.Id, r.Name, r.Menus, r.Actions)
    {
        Limits = RoleLimits.FromJson(r.LimitsJson), IsActive = r.IsActive, IsDeleted = r.IsDeleted,
    };

    /// <summary>
    /// Quién puede crear, cambiar o borrar roles. En un comercio, cualquier Administrador;
    /// en una Empresa (por sucursales), únicamente el **dueño** — los roles son del negocio
    /// y valen en todas sus sucursales, así que no pueden quedar a merced de un encargado.
    /// </summary>
    public static string? DenyManage(ICurrentUserService user)
    {
        // No client account means a standalone shop, where the Administrator role is enough.
        if (CurrentCompanyAccessor.ClientId is null)
            return user.CurrentRole == UserRole.Administrator ? null
                : "Only the business's owner (an Administrator) can change roles.";
        // Inside a group, only the owner may manage roles, whatever their role.
        return user.IsOwner ? null
            : "Only the business's owner can change roles (they are used in every business of the group).";
    }

    /// <summary>Los roles del negocio que se gestionan en el contexto actual (empresa o comercio suelto).</summary>
    public static IQueryable<ShopRole> Mine(this IQueryable<ShopRole> roles, Guid companyId)
    {
        // Group roles belong to the client account and are shared by every business in it.
        // Standalone roles are keyed by company.
        if (CurrentCompanyAccessor.ClientId is { } account)
            return roles.Where(r => r.ClientId == account);
        return roles.Where(r => r.CompanyId == companyId);
    }

    /// <summary>Quita el rol a quienes lo llevaban (usuarios y accesos de negocio) y devuelve cuántos fueron.</summary>
    public static async Task<int> TakeAwayAsync(
        IApplicationDbContext db, Guid companyId, Guid roleId, string? by, CancellationToken ct)
    {
        var members = 0;
        // Only users of the current company lose the role here. Business accesses below are
        // cleared across the whole account.
        foreach (var u in await db.Users.Where(u => u.CompanyId == companyId && u.ShopRoleId == roleId).ToListAsync(ct))
        {
            u.AssignShopRole(null);
            members++;
        }
        if (CurrentCompanyAccessor.ClientId is { } account)
            foreach (var a in await db.BusinessAccess.Where(a => a.ClientId == account && a.ShopRoleId == roleId).ToListAsync(ct))
            {
                // Keeps the access's role and permissions and clears only the shop role.
                a.SetRole(a.Role, null, a.Permissions, by);
                members++;
            }
        return members;
    }
}
