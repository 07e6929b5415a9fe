namespace Lornelor.Domain.Enums;

/// <summary>
/// Where a bank reconciliation stands.
/// </summary>
public enum ReconciliationStatus
{
    Draft,
    Completed
}
