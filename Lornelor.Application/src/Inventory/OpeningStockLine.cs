/*
 * Pairs a product id with a quantity and a unit cost, both required.
 */
namespace Lornelor.Application.Features.Inventory;

public record OpeningStockLine(Guid ProductId, decimal Quantity, decimal UnitCost);
