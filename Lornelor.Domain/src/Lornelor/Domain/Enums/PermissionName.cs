namespace Lornelor.Domain.Enums;

/// <summary>The permission names (<see cref="Lornelor.Domain.Permissions"/>).</summary>
public sealed class PermissionName : Permissions
{
    private PermissionName() { }
}
