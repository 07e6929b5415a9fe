namespace Lornelor.Domain.Enums;

/// <summary>
/// How often a recurring document falls due.
/// </summary>
public enum RecurringFrequency
{
    Weekly,
    Monthly,
    Quarterly,
    Yearly
}
