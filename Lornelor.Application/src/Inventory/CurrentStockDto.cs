/*
 * Holds one product's quantity and average cost in a named warehouse, for display.
 */
namespace Lornelor.Application.Features.Inventory;

public record CurrentStockDto(
    Guid ProductId, string ProductCode, string ProductName,
    string WarehouseName, decimal Quantity, decimal AverageCost);
