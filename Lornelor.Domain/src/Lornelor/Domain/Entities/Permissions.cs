namespace Lornelor.Domain.Entities;

/// <summary>The permission names (<see cref="Lornelor.Domain.Permissions"/>), for code that works with the entities.</summary>
public sealed class Permissions : Lornelor.Domain.Permissions
{
    private Permissions() { }
}
