namespace Lornelor.Domain.Entities;

/// <summary>
/// Where a payroll run stands. A new run is a Draft.
/// </summary>
public enum PayrollRunStatus
{
    Draft,
    Pending,
    Posted,
    Cancelled
}
