/*
 * Defines a sales order line that records the order it belongs to. Its product, quantity and price
 * go through SetLine on the shared line base.
 */
namespace Lornelor.Domain.Entities;

public sealed class SalesOrderLine : DocumentLineBase
{
    private SalesOrderLine() { }

    public SalesOrderLine(
        Guid salesOrderId,
        int lineNumber,
        Guid productId,
        string productCode,
        string productName,
        decimal quantity,
        decimal unitPrice,
        string deviceId,
        string createdBy)
    {
        SalesOrderId = salesOrderId;
        SetLine(lineNumber, productId, productCode, productName, quantity, unitPrice);
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid SalesOrderId { get; private set; }
}
