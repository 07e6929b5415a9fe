/*
 * Immutable records carry point-of-sale data: the context a sale runs in, the cart lines, and the
 * finished-sale result that holds those lines.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Pos;

/// <summary>Result of completing a POS sale.</summary>
public sealed record PosSaleResult(
    Guid InvoiceId,
    string? ReceiptNumber,
    string? TokenNumber,
    string? CustomerName,
    decimal SubTotal,
    decimal TaxAmount,
    decimal DiscountAmount,
    decimal TotalAmount,
    decimal AmountPaid,
    decimal ChangeDue,
    PosPaymentMethod PaymentMethod,
    DateTime SaleDate,
    IReadOnlyList<PosCartLineDto> Lines,
    decimal CashPaid = 0m,
    decimal CardPaid = 0m,
    decimal WalletPaid = 0m,
    decimal OnAccount = 0m);

/// <summary>
/// Tax defaults to zero percent and total rounding is off unless the caller sets them.
/// </summary>
public sealed record PosContextDto(Guid WarehouseId, decimal TaxRatePercent = 0m, bool RoundTotalToRupee = false);

/// <summary>
/// Discount defaults to zero; LineTotal is stored as given and is not computed from quantity, price
/// or discount.
/// </summary>
public sealed record PosCartLineDto(
    Guid ProductId,
    string? Code,
    string? Name,
    decimal Quantity,
    decimal UnitPrice,
    decimal LineTotal,
    decimal Discount = 0m);
