/*
 * Tracks the quantity and carrying unit cost of one product in one warehouse, starting at zero for
 * both. ApplyMovement is the main entry point. Incoming quantities raise the balance and, under
 * the weighted-average method, re-blend AverageCost. Outgoing quantities lower only the quantity,
 * and they throw InsufficientStockException unless negative stock is allowed. SetAverageCost
 * overwrites the cost directly, with no check on its value.
 */
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Domain.Entities
{
    public sealed class ProductStock : BaseEntity
    {
        private ProductStock() { }

        public ProductStock(Guid companyId, Guid productId, Guid warehouseId,
            string deviceId, string createdBy)
        {
            CompanyId = companyId;
            ProductId = productId;
            WarehouseId = warehouseId;
            Quantity = 0;
            AverageCost = 0;
            DeviceId = deviceId;
            CreatedBy = createdBy;
            ModifiedBy = createdBy;
        }

        public Guid CompanyId { get; private set; }
        public Guid ProductId { get; private set; }
        public Guid WarehouseId { get; private set; }
        public decimal Quantity { get; private set; }
        public decimal AverageCost { get; private set; }

        public void SetAverageCost(decimal averageCost, string modifiedBy)
        {
            AverageCost = averageCost;
            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }

        /// <summary>Apply a stock movement: quantity delta (+in / −out). Incoming units cost
        /// <paramref name="unitCost"/>; move average cost only under the weighted-average method
        /// (see <see cref="ValuationMethod"/>).</summary>
        public void ApplyMovement(decimal quantityDelta, decimal unitCost,
            ValuationMethod method, string modifiedBy, string productName = "Product",
            bool allowNegative = false)
        {
            // A zero delta falls through both branches and changes only the audit fields.
            if (quantityDelta > 0)
            {
                // Weighted-average example: 10 units at 5 plus 10 incoming at 8 gives (50 + 80) /
                // 20 = 6.5. When a negative balance would stay at or below zero, e.g. -5 + 3 = -2,
                // the code takes the else branch instead, so no division by a non-positive
                // quantity occurs.
                if (method == ValuationMethod.WeightedAverage && Quantity + quantityDelta > 0)
                {
                    var existing = Quantity * AverageCost;
                    var incoming = quantityDelta * unitCost;
                    Quantity += quantityDelta;
                    AverageCost = Quantity > 0 ? (existing + incoming) / Quantity : unitCost;
                }
                else
                {
                    // Other methods keep the carrying cost; it is only seeded when still zero.
                    Quantity += quantityDelta;
                    if (AverageCost == 0) AverageCost = unitCost;
                }
            }
            else if (quantityDelta < 0)
            {
                var out_ = Math.Abs(quantityDelta);
                // For example, with Quantity 3 and a delta of -5, the method throws and reports 5
                // requested against 3 on hand. With allowNegative set, Quantity becomes -2.
                // AverageCost is never changed by an outgoing movement.
                if (Quantity < out_ && !allowNegative)
                    throw new InsufficientStockException(ProductId, productName, out_, Quantity);
                Quantity -= out_;
            }

            ModifiedOn = DateTime.UtcNow;
            ModifiedBy = modifiedBy;
        }
    }
}
