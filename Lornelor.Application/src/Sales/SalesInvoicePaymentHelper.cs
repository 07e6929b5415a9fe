using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Issuing an invoice's part in the books. Paid on issue the money is in hand and posts to the account it went into;
/// on account the total stays with the buyer as a receivable.
/// </summary>
internal static class SalesInvoicePaymentHelper
{
    /// <summary>
    /// Only Transfer goes to 1102001; Cash and any other mode go to 1101001.
    /// </summary>
    internal static string CollectionAccountCode(InvoicePaymentMode paymentMode) =>
        paymentMode == InvoicePaymentMode.Transfer ? "1102001" : "1101001";

    /// <summary>Paid on issue: a payment mode was given.</summary>
    internal static bool IsPaidOnIssue(InvoicePaymentMode? paymentMode) => paymentMode is not null;

    /// <summary>Saves (or, when none, clears) how the money came in, against the invoice; no posting.</summary>
    internal static void ApplyCollectionPreferences(SalesInvoice invoice, InvoicePaymentMode? paymentMode, string? userId)
    {
        invoice.SetPaymentCollection(paymentMode, userId);
    }

    /// <summary>
    /// Collected on issue: the invoice is marked as collected. Otherwise the invoice total is added to the customer's balance.
    /// </summary>
    internal static void ApplyConfirmedCollection(SalesInvoice invoice, Customer? customer, string? userId)
    {
        // On account, the total goes onto the customer's balance. With no customer, no balance is
        // changed.
        if (!invoice.IsCollectedOnIssue)
        {
            customer?.AdjustBalance(invoice.TotalAmount, userId);
            return;
        }

        invoice.MarkCollectedOnIssue(userId);
    }

    /// <summary>
    /// The sales voucher's buyer line: on account, a debit to the receivables account for the invoice total; collected on issue,
    /// a debit to the account worked out from the collector's role and the payment mode.
    /// </summary>
    internal static JournalLineRequest CreateCollectionOrReceivableLine(SalesInvoice invoice, UserRole? collectorRole = null)
    {
        // On account, the whole total is a receivable debit, with no credit on this line.
        if (!invoice.IsCollectedOnIssue)
            return new JournalLineRequest("1103001", invoice.TotalAmount, 0m);

        // Throws when the invoice counts as collected on issue but has no payment mode.
        var mode = invoice.PaymentMode!.Value;
        return new JournalLineRequest(CollectorLiabilityHelper.DebitAccountForReceipt(collectorRole, mode), invoice.TotalAmount, 0m);
    }

    /// <summary>User-visible payment state for estimates and lists (keeps this helper the single source for wording).</summary>
    internal static string FormatPaymentStatusLabel(PaymentStatus status) => status switch
    {
        PaymentStatus.Paid => "Paid",
        PaymentStatus.PartiallyPaid => "Partially paid",
        PaymentStatus.Unpaid => "Unpaid",
        PaymentStatus.Overpaid => "Overpaid",
        PaymentStatus.Refunded => "Refunded",
        _ => status.ToString()
    };

    /// <summary>The payment mode as a label (blank when unrecorded).</summary>
    internal static string? FormatPaymentModeLabel(InvoicePaymentMode? mode) => mode switch
    {
        InvoicePaymentMode.Cash => "Cash",
        InvoicePaymentMode.Transfer => "Transfer",
        _ => null
    };
}
