namespace Lornelor.Domain.Enums;

/// <summary>
/// Where a production run stands. A new run is a Draft.
/// </summary>
public enum ProductionStatus
{
    Draft,
    Planned,
    Approved,
    InProgress,
    Completed,
    Cancelled
}
