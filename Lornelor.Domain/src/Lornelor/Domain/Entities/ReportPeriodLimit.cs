namespace Lornelor.Domain.Entities;

/// <summary>
/// How far back a role may read reports: without limit, or from the start of this financial year.
/// </summary>
public enum ReportPeriodLimit
{
    All,
    ThisYear
}
