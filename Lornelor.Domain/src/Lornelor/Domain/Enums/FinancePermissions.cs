namespace Lornelor.Domain.Enums;

/// <summary>The permission names (<see cref="Lornelor.Domain.Permissions"/>) that guard the books.</summary>
public sealed class FinancePermissions : Permissions
{
    private FinancePermissions() { }
}
