/*
 * Holds an immutable print snapshot of one voucher and computes the printed wording from its
 * fields each time a property is read. Title and PartyLabel map Kind to fixed text, and any kind
 * not listed falls back to the journal heading or "Paid to". ChequeText is null unless the method
 * is Cheque and at least one of Reference, ChequeDate or ChequeBank is set. It then joins the
 * non-blank parts with ", ". For example, with no reference and no date but a bank name, ("Cheque
 * " + null).Trim() gives "Cheque", and the result is "Cheque, " followed by the bank name.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>A voucher's full print snapshot.</summary>
public record VoucherPrintDto(
    string VoucherNumber, VoucherKind Kind, VoucherMode Mode, DateTime VoucherDate,
    string PartyName, string CashBankName, VoucherPaymentMethod PaymentMethod,
    string? Reference, string? Narration, decimal Amount, string AmountInWords,
    IReadOnlyList<VoucherPrintLineDto> Lines, IReadOnlyList<VoucherAllocationDto> Allocations,
    decimal Unapplied, string PreparedBy, bool IsCancelled, string? CancelReason, int Revision,
    string? PartyAddress = null, string? PartyPhone = null, string? PartyTaxNumber = null,
    decimal? PartyBalance = null,
    DateTime? ChequeDate = null, string? ChequeBank = null,
    decimal SalesTax = 0,
    DateTime? ReverseOn = null, string? WithholdingNote = null)
{
    /// <summary>The voucher's heading.</summary>
    public string Title => Kind switch
    {
        VoucherKind.Receipt => "RECEIPT VOUCHER",
        VoucherKind.Payment => "PAYMENT VOUCHER",
        VoucherKind.DebitNote => "DEBIT NOTE",
        VoucherKind.CreditNote => "CREDIT NOTE",
        VoucherKind.Transfer => "TRANSFER VOUCHER",
        VoucherKind.Expense => "EXPENSE CLAIM",
        _ => "JOURNAL VOUCHER",
    };

    /// <summary>Who the voucher is with — "Paid to" / "Received from" / "Debited to".</summary>
    public string PartyLabel => Kind switch
    {
        VoucherKind.Receipt => "Received from",
        VoucherKind.Payment => "Paid to",
        VoucherKind.DebitNote => "Debited to",
        VoucherKind.CreditNote => "Credited to",
        VoucherKind.Transfer => "Transferred",
        VoucherKind.Expense => "Claimed by",
        _ => "Paid to",
    };

    /// <summary>
    /// The cheque's own reference and date line; <c>null</c> when the voucher is not by
    /// cheque or carries no cheque details.
    /// </summary>
    public string? ChequeText
        => PaymentMethod != VoucherPaymentMethod.Cheque
           || (Reference is null && ChequeDate is null && ChequeBank is null) ? null :
            string.Join(", ", new[]
            {
                ("Cheque " + Reference).Trim() + (ChequeDate is { } d ? $" dated {d:dd MMM yyyy}" : string.Empty),
                ChequeBank,
            }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Cheque, Transfer and Card each get their own label. Any other payment method value prints as
    /// "Cash", so cash is the default wording rather than an error.
    /// </summary>
    public string MethodLabel => PaymentMethod switch
    {
        VoucherPaymentMethod.Cheque => "Cheque",
        VoucherPaymentMethod.Transfer => "Online transfer",
        VoucherPaymentMethod.Card => "Card",
        _ => "Cash",
    };
}
