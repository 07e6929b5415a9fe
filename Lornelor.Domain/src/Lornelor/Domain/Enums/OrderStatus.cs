namespace Lornelor.Domain.Enums;

/// <summary>
/// Where an order document stands.
/// </summary>
public enum OrderStatus
{
    Open,
    Converted,
    Cancelled,
    Draft
}
