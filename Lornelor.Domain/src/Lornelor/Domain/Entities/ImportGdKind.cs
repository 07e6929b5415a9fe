namespace Lornelor.Domain.Entities;

/// <summary>
/// What an import goods declaration is for.
/// </summary>
public enum ImportGdKind
{
    Purchase
}
