/*
 * Defines a returned-goods line tied to its return by CustomerReturnId. The constructor fills the
 * shared product, quantity and price fields through SetLine, which also computes the rounded
 * LineTotal that CustomerReturn.AddLine sums.
 */
using System;

namespace Lornelor.Domain.Entities
{
    /// <summary>Returned goods line.</summary>
    public sealed class CustomerReturnLine : DocumentLineBase
    {
        private CustomerReturnLine() { }

        public CustomerReturnLine(Guid customerReturnId, int lineNumber, Guid productId,
            string productCode, string productName, decimal quantity, decimal unitPrice,
            string? deviceId, string createdBy)
        {
            CustomerReturnId = customerReturnId;
            SetLine(lineNumber, productId, productCode, productName, quantity, unitPrice);
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid CustomerReturnId { get; private set; }
    }
}
