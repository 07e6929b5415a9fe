using System.Text.Json;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Auth.Roles;

/// <summary>Crear o editar un rol (Id null = nuevo).</summary>
public sealed record SaveShopRoleCommand(
    Guid? Id, string Name, IReadOnlyList<string> Menus, IReadOnlyList<string> Actions,
    RoleLimits? Limits = null) : IRequest<Result<Guid>>;

public sealed record DeleteShopRoleCommand(Guid Id) : IRequest<Result>;

public sealed record AssignShopRoleCommand(Guid UserId, Guid? RoleId) : IRequest<Result>;

public sealed record SetShopRoleActiveCommand(Guid Id, bool Active) : IRequest<Result>;

public sealed record RestoreShopRoleCommand(Guid Id) : IRequest<Result>;

/// <summary>Convierte la lista de acciones concedidas en el <see cref="UserPermissions"/> que el resto del sistema entiende.</summary>
public static class ShopRolePermissions
{
    /// <summary>
    /// Unknown action names and non-bool properties are skipped without error. Duplicates change
    /// nothing, and an empty list gives a default UserPermissions.
    /// </summary>
    public static UserPermissions From(IEnumerable<string> actions)
    {
        var p = new UserPermissions();
        foreach (var a in actions)
        {
            // Matching is by exact public property name and is case-sensitive, so an action must
            // be spelled like the property.
            var prop = typeof(UserPermissions).GetProperty(a);
            if (prop is not null && prop.PropertyType == typeof(bool)) prop.SetValue(p, true);
        }
        return p;
    }

    /// <summary>El JSON de los permisos concedidos.</summary>
    public static string JsonFrom(IEnumerable<string> actions) =>
        JsonSerializer.Serialize(From(actions));
}
