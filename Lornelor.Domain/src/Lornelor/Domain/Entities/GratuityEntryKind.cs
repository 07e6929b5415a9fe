namespace Lornelor.Domain.Entities;

/// <summary>
/// What a gratuity row records.
/// </summary>
public enum GratuityEntryKind
{
    Opening,
    Provision
}
