namespace Lornelor.Domain.Enums;

/// <summary>The permission names (<see cref="Lornelor.Domain.Permissions"/>) a role is made of.</summary>
public sealed class RolePermissions : Permissions
{
    private RolePermissions() { }
}
