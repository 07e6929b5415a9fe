/*
 * Holds one product line of a supplier debit note, tied to its note by SupplierDebitNoteId; the
 * line's product, quantity and price are filled through the base class's SetLine.
 */
using Lornelor.Domain.Entities;

namespace Lornelor.Domain.Entities;

public sealed class SupplierDebitNoteLine : DocumentLineBase
{
    private SupplierDebitNoteLine() { }
    public SupplierDebitNoteLine(Guid supplierDebitNoteId, int lineNumber, Guid productId, string productCode, string productName, decimal quantity, decimal unitPrice, string deviceId, string createdBy)
    {
        SupplierDebitNoteId = supplierDebitNoteId;
        SetLine(lineNumber, productId, productCode, productName, quantity, unitPrice);
        DeviceId = deviceId; CreatedBy = createdBy; ModifiedBy = createdBy;
    }
    public Guid SupplierDebitNoteId { get; private set; }
}
