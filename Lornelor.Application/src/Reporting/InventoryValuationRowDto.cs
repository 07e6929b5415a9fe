/*
 * Holds one product's inventory valuation row, where the warehouse name may be null.
 */
namespace Lornelor.Application.Features.Reporting;

public record InventoryValuationRowDto(
    Guid ProductId, string ProductCode, string ProductName, string? WarehouseName,
    decimal Quantity, decimal AverageCost, decimal Value);
