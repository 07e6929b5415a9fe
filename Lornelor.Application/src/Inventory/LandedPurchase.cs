namespace Lornelor.Application.Features.Inventory;

/// <summary>A finalized supplier bill that can have landed costs added to it.</summary>
/// <param name="GoodsValue">Landed cost is applied to the goods only — freight arrives on them,
/// so it is not charged to a service invoice.</param>
public sealed record LandedPurchaseDto(
    Guid Id,
    string DocumentNumber,
    DateTime Date,
    string Supplier,
    decimal GoodsValue,
    string? SupplierBillNumber = null);

/// <summary>One product's share of a charge, down to the warehouse it sits in.</summary>
/// <remarks>
///     The allocation has to happen per warehouse: an item of goods is landed from the warehouse
///     it was received into, and the stock on hand there decides whether the extra cost reaches
///     stock or goes straight to cost of sales. Spreading the charge over the company-wide
///     balance and posting it to one warehouse's stock account leaves the total right but moves
///     value across warehouses that never received the goods — so that account stops reconciling.
///     The same is true of averaging the value across a product's warehouses before allocating.
/// </remarks>
public sealed record LandedAllocation(
    Guid ProductId,
    string Code,
    string Name,
    Guid WarehouseId,
    decimal Quantity,
    decimal Value,
    decimal Share,
    decimal OnHand,
    decimal ToStock,
    decimal ToCostOfSales);
