namespace Lornelor.Domain.Entities;

/// <summary>
/// Where a serial-numbered unit is.
/// </summary>
public enum SerialStatus
{
    InStock,
    Out
}
