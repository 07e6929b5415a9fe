/*
 * One line of a dispatch note. It keeps the parent note's id and passes the product, quantity and
 * price to the shared SetLine setup.
 */
using System;

namespace Lornelor.Domain.Entities
{
    public sealed class GoodsDispatchNoteLine : DocumentLineBase
    {
        private GoodsDispatchNoteLine() { }

        public GoodsDispatchNoteLine(Guid goodsDispatchNoteId, int lineNumber, Guid productId,
            string productCode, string productName, decimal quantity, decimal unitPrice,
            string deviceId, string createdBy)
        {
            GoodsDispatchNoteId = goodsDispatchNoteId;
            // Only the parent id is specific to this line type; every other line field is filled
            // by SetLine.
            SetLine(lineNumber, productId, productCode, productName, quantity, unitPrice);
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid GoodsDispatchNoteId { get; private set; }
    }
}
