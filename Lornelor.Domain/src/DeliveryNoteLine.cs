/*
 * Defines a delivery-note line tied to its note by DeliveryNoteId. The constructor passes product
 * and pricing to SetLine, which derives LineTotal, then records the device and creator, with
 * ModifiedBy starting as the creator.
 */
using System;

namespace Lornelor.Domain.Entities
{
    public sealed class DeliveryNoteLine : DocumentLineBase
    {
        private DeliveryNoteLine() { }

        public DeliveryNoteLine(Guid deliveryNoteId, int lineNumber, Guid productId,
            string productCode, string productName, decimal quantity, decimal unitPrice,
            string? deviceId, string createdBy)
        {
            DeliveryNoteId = deliveryNoteId;
            SetLine(lineNumber, productId, productCode, productName, quantity, unitPrice);
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid DeliveryNoteId { get; private set; }
    }
}
