namespace Lornelor.Domain.Enums;

/// <summary>
/// Where a financial year stands.
/// </summary>
public enum FinancialYearStatus
{
    Active,
    Closed,
    Locked
}
