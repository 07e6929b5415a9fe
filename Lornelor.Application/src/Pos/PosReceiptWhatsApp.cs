/*
 * Turns a PosReceiptDto into a plain-text WhatsApp message and a wa.me link that carries it.
 * BuildText writes a header, one row per line item, the totals and a payment section, using
 * asterisks for WhatsApp bold. ChatUrl sends that text to the invoicing helpers, addressed to a
 * typed number or else the receipt's customer phone. If neither gives a usable phone, it falls
 * back to a link with no recipient.
 */
using Lornelor.Application.Features.Invoicing;

namespace Lornelor.Application.Features.Pos;

public static class PosReceiptWhatsApp
{
    public static string BuildText(PosReceiptDto r)
    {
        // A blank symbol falls back to "Rs "; otherwise the symbol is trimmed and gets one
        // trailing space, so " $" becomes "$ ".
        var cur = string.IsNullOrWhiteSpace(r.CurrencySymbol) ? "Rs " : r.CurrencySymbol.Trim() + " ";
        // Money uses two decimals with group separators in the current culture, e.g. 1234.5 gives
        // "Rs 1,234.50".
        string M(decimal v) => cur + v.ToString("N2");

        var body = new System.Text.StringBuilder();
        body.Append('*').Append(r.CompanyName).Append("*\n");
        body.Append("Receipt ").Append(r.ReceiptNumber).Append(" · ").Append(r.SaleDate.ToString("dd MMM yyyy HH:mm")).Append('\n');
        // A "Walk-in" customer, in any letter case, is left out of the header.
        if (!string.IsNullOrWhiteSpace(r.CustomerName) && !r.CustomerName.Equals("Walk-in", StringComparison.OrdinalIgnoreCase))
            body.Append("Customer: ").Append(r.CustomerName).Append('\n');
        body.Append('\n');

        // Quantity drops trailing zeros up to three decimals, so 2.500 prints "2.5"; line prices
        // carry no currency symbol.
        foreach (var line in r.Lines)
            body.Append(line.Name).Append("  ").Append(line.Quantity.ToString("0.###"))
                .Append(" x ").Append(line.UnitPrice.ToString("N2"))
                .Append(" = ").Append(line.LineTotal.ToString("N2")).Append('\n');

        body.Append('\n');
        if (r.DiscountAmount > 0m) body.Append("Discount: ").Append(M(r.DiscountAmount)).Append('\n');
        if (r.TaxAmount > 0m) body.Append("Sales tax: ").Append(M(r.TaxAmount)).Append('\n');
        body.Append("*Total: ").Append(M(r.TotalAmount)).Append("*\n");

        // A sale with a balance left on account shows the part paid now and the amount owed;
        // change is never shown in this branch.
        if (r.OnAccount > 0m)
        {
            body.Append("Paid now: ").Append(M(r.AmountPaid)).Append('\n');
            body.Append("On your account: ").Append(M(r.OnAccount)).Append('\n');
        }
        else
        {
            // Exact settlement: show what was tendered (and any change when overpaid).
            body.Append("Paid: ").Append(M(r.AmountPaid)).Append('\n');
            if (r.ChangeDue > 0m)
                body.Append("Change: ").Append(M(r.ChangeDue)).Append('\n');
        }

        // CustomerOwes is nullable, and the pattern skips null, zero and negative values.
        if (r.CustomerOwes is > 0m)
            body.Append("Total you owe now: ").Append(M(r.CustomerOwes.Value)).Append('\n');

        body.Append("\nThank you for shopping with us.");
        if (!string.IsNullOrWhiteSpace(r.CompanyPhone))
            body.Append(' ').Append(r.CompanyPhone);

        return body.ToString();
    }

    public static string ChatUrl(PosReceiptDto r, string? typedNumber = null)
    {
        var text = BuildText(r);
        // A non-blank typed number takes precedence over the phone stored on the receipt.
        var phone = InvoiceWhatsAppMessage.ToWhatsAppPhone(string.IsNullOrWhiteSpace(typedNumber) ? r.CustomerPhone : typedNumber);
        // When no phone is found, the text is URL-escaped and the link opens without a recipient.
        return phone is null
            ? "https://wa.me/?text=" + Uri.EscapeDataString(text)
            : InvoiceWhatsAppMessage.BuildChatUrl(phone, text);
    }
}
