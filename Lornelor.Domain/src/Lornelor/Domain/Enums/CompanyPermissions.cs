namespace Lornelor.Domain.Enums;

/// <summary>The permission names (<see cref="Lornelor.Domain.Permissions"/>) a person holds in a business.</summary>
public sealed class CompanyPermissions : Permissions
{
    private CompanyPermissions() { }
}
