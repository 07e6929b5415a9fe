namespace Lornelor.Domain.Entities;

/// <summary>
/// Where a stock count stands. A new count is a Draft.
/// </summary>
public enum StockCountStatus
{
    Draft,
    Posted,
    Cancelled
}
