/*
 * One line of a goods received note. It keeps the parent note's id and passes the product,
 * quantity and unit price to the shared SetLine setup.
 */
using System;

namespace Lornelor.Domain.Entities
{
    public sealed class GoodsReceivedNoteLine : DocumentLineBase
    {
        private GoodsReceivedNoteLine() { }

        public GoodsReceivedNoteLine(Guid grnId, int lineNumber, Guid productId,
            string productCode, string productName, decimal quantity, decimal unitPrice,
            string deviceId, string createdBy)
        {
            // The grnId argument becomes GoodsReceivedNoteId; every other field comes from
            // SetLine.
            GoodsReceivedNoteId = grnId;
            SetLine(lineNumber, productId, productCode, productName, quantity, unitPrice);
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid GoodsReceivedNoteId { get; private set; }
    }
}
