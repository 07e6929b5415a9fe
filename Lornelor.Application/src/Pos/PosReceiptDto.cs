/*
 * Holds what a point-of-sale receipt shows for one invoice: company and customer details, totals,
 * the payment breakdown and the cart lines.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Pos;

/// <summary>
/// The per-medium amounts default to zero, so IsSplit counts only positive cash, card and wallet
/// amounts. OnAccount is not counted, so cash 5 plus on-account 10 is not a split.
/// </summary>
public sealed record PosReceiptDto(
    Guid InvoiceId,
    string ReceiptNumber,
    string? TokenNumber,
    string CompanyName,
    string? CompanyPhone,
    string CustomerName,
    string CashierName,
    DateTime SaleDate,
    decimal SubTotal,
    decimal TaxAmount,
    decimal DiscountAmount,
    decimal TotalAmount,
    decimal AmountPaid,
    decimal ChangeDue,
    PosPaymentMethod PaymentMethod,
    string CurrencySymbol,
    IReadOnlyList<PosCartLineDto> Lines,
    decimal CashPaid = 0m,
    decimal CardPaid = 0m,
    decimal WalletPaid = 0m,
    decimal OnAccount = 0m,
    string? CustomerPhone = null,
    decimal? CustomerOwes = null,
    decimal RoundOff = 0m)
{
    // True when a single sale was split across more than one medium
    // (cash + card + wallet).
    public bool IsSplit => new[] { CashPaid, CardPaid, WalletPaid }
        .Count(a => a > 0) > 1;
}
