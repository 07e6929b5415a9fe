namespace Lornelor.Domain.Enums;

/// <summary>The permission names (<see cref="Lornelor.Domain.Permissions"/>) that make up access to a business.</summary>
public sealed class CompanyAccessGroups : Permissions
{
    private CompanyAccessGroups() { }
}
