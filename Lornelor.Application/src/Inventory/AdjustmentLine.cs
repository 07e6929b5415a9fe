/*
 * Holds one product's quantity change for an adjustment, with unit cost defaulting to zero.
 */
namespace Lornelor.Application.Features.Inventory;

public record AdjustmentLine(Guid ProductId, decimal QuantityDelta, decimal UnitCost = 0m);
