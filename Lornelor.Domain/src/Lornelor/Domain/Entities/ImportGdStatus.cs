namespace Lornelor.Domain.Entities;

/// <summary>
/// Where an import goods declaration stands. A new GD starts Confirmed.
/// </summary>
public enum ImportGdStatus
{
    Confirmed,
    Cancelled
}
