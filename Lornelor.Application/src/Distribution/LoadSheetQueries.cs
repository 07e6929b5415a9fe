/*
 * Records holding load-sheet data: invoices on a load, extra stock, and per-product totals whose
 * quantity can also be shown in a second unit.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Distribution;

public sealed record LoadInvoice(
    Guid InvoiceId, string Number, DateTime Date, Guid? CustomerId, string CustomerName,
    decimal Amount, DeliveryStatus Delivery = DeliveryStatus.Pending,
    string? Note = null, string? ReturnNumber = null, bool FbrPosted = false);

public sealed record LoadExtraStock(Guid ProductId, string Code, string Name, decimal Quantity);

public sealed record LoadItemTotal(
    Guid ProductId, string Code, string Name, decimal Quantity, decimal ExtraQuantity,
    string? SecondUnit, decimal SecondUnitFactor, decimal Value)
{
    public decimal TotalQuantity => Quantity + ExtraQuantity;
    /// <summary>
    /// Whole second units plus any remainder in the base unit. For example, TotalQuantity 25 with
    /// factor 12 and unit "Box" gives "2 Box + 1". The result is empty when there is no unit name
    /// or the factor is 1 or less.
    /// </summary>
    public string InSecondUnit => SecondUnit is { Length: > 0 } && SecondUnitFactor > 1
        ? $"{Math.Floor(TotalQuantity / SecondUnitFactor):0} {SecondUnit}"
          + (TotalQuantity % SecondUnitFactor is var r && r > 0 ? $" + {r:0.##}" : "")
        : string.Empty;
}
