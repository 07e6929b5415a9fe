/*
 * Names a product and the quantity to move, with no cost attached.
 */
namespace Lornelor.Application.Features.Inventory;

public record TransferLine(Guid ProductId, decimal Quantity);
