/*
 * Read models for order documents. OrderDto carries a flattened OrderDocument with its lines, plus
 * helpers that derive open state, a screen status label and a kind title. OrderLineInput holds one
 * line's values as entered by the user. OrderMap builds DTOs from entities and picks the company
 * numbering section that matches a document kind.
 */
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Orders;

public record OrderDto(
    Guid Id, OrderKind Kind, string Number, DateTime OrderDate, DateTime? DueDate, Guid PartyId,
    string PartyName, string? Reference, string? Notes, OrderStatus Status, decimal SubTotal,
    decimal TaxAmount, decimal TotalAmount, string? SourceNumber, string? ConvertedTo,
    Guid? ConvertedToId, string? ConvertedToNumber,
    IReadOnlyList<OrderLineDto> Lines)
{
    /// <summary>
    /// An Open document whose DueDate is before today still returns true here, even though
    /// StatusText shows Expired or Overdue for it.
    /// </summary>
    public bool IsOpen => Status == OrderStatus.Open;

    /// Screen label — "→ {type} {number}" when converted, "Expired/Overdue" when past due.
    public string StatusText => Status switch
    {
        OrderStatus.Converted => $"→ {ConvertedTo} {ConvertedToNumber}",
        OrderStatus.Cancelled => "Cancelled",
        _ when DueDate is { Date: var d } && d < DateTime.Today => Kind == OrderKind.Quotation ? "Expired" : "Overdue",
        _ => "Open",
    };

    /// <summary>
    /// Any kind not listed, PurchaseOrder included, falls through to "Purchase order".
    /// </summary>
    public static string KindTitle(OrderKind kind) => kind switch
    {
        OrderKind.Quotation          => "Quotation",
        OrderKind.SalesOrder         => "Sales order",
        OrderKind.PurchaseRequisition => "Purchase requisition",
        OrderKind.SupplierQuotation  => "Supplier quotation",
        _                            => "Purchase order",
    };

    /// <summary>
    /// Only Quotation and SalesOrder count as sales; every other kind returns false.
    /// </summary>
    public static bool IsSales(OrderKind kind) => kind is OrderKind.Quotation or OrderKind.SalesOrder;
}

// A document line as entered by the user.
public record OrderLineInput(Guid ProductId, decimal Quantity, decimal Rate, decimal TaxPercent, string? Unit = null);

internal static class OrderMap
{
    public static OrderDto ToDto(OrderDocument o) => new(
        o.Id, o.Kind, o.Number, o.OrderDate, o.DueDate, o.PartyId, o.PartyName, o.Reference, o.Notes,
        o.Status, o.SubTotal, o.TaxAmount, o.TotalAmount, o.SourceNumber, o.ConvertedTo,
        o.ConvertedToId, o.ConvertedToNumber,
        o.Lines.OrderBy(l => l.LineNumber)
            .Select(l => new OrderLineDto(l.ProductId, l.ProductCode, l.ProductName, l.Unit,
                l.Quantity, l.Rate, l.TaxPercent, l.Amount, l.TaxAmount))
            .ToList());

    /// The numbering section for each document kind.
    public static Lornelor.Application.Features.Company.VoucherOptions Numbering(
        Lornelor.Application.Features.Company.CompanyOptions options, OrderKind kind) => kind switch
    {
        OrderKind.Quotation          => options.Quotation,
        OrderKind.SalesOrder         => options.SalesOrder,
        OrderKind.PurchaseRequisition => options.PurchaseRequisition,
        OrderKind.SupplierQuotation  => options.SupplierQuotation,
        _                            => options.PurchaseOrder,
    };
}
