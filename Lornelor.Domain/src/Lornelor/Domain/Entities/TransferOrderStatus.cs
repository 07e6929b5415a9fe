namespace Lornelor.Domain.Entities;

/// <summary>
/// Where a stock transfer order stands. A new order is Requested; issuing it puts it in transit.
/// </summary>
public enum TransferOrderStatus
{
    Requested = 0,
    InTransit,
    PartiallyReceived,
    Received,
    Cancelled,
    New = Requested,
    Draft = Requested,
    Ordered = Requested,
    Issued = InTransit,
    Partial = PartiallyReceived,
    PartReceived = PartiallyReceived,
    Confirmed = Received
}
