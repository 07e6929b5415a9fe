/*
 * Holds one product line of a supplier return, tied to it by SupplierReturnId; its quantity, price
 * and the LineTotal that SupplierReturn.AddLine sums are set through the base class.
 */
using Lornelor.Domain.Entities;

namespace Lornelor.Domain.Entities;

public sealed class SupplierReturnLine : DocumentLineBase
{
    private SupplierReturnLine() { }
    public SupplierReturnLine(Guid supplierReturnId, int lineNumber, Guid productId, string productCode, string productName, decimal quantity, decimal unitPrice, string deviceId, string createdBy)
    {
        SupplierReturnId = supplierReturnId;
        SetLine(lineNumber, productId, productCode, productName, quantity, unitPrice);
        DeviceId = deviceId; CreatedBy = createdBy; ModifiedBy = createdBy;
    }
    public Guid SupplierReturnId { get; private set; }
}
