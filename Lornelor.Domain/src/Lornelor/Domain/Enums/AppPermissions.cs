namespace Lornelor.Domain.Enums;

/// <summary>The permission names (<see cref="Lornelor.Domain.Permissions"/>) across the application.</summary>
public sealed class AppPermissions : Permissions
{
    private AppPermissions() { }
}
