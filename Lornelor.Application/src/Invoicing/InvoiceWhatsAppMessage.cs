namespace Lornelor.Application.Features.Invoicing;

/// <summary>Builders for the WhatsApp-delivery messages about an invoice.</summary>
/// <remarks>The phone normalisation, the invoice message, the payment reminder and the chat link a
/// WhatsApp delivery uses.</remarks>
public static class InvoiceWhatsAppMessage
{
    /// <summary>Normalises a customer phone to the digits of an E.164 number (<c>wa.me</c> address).</summary>
    /// <param name="phone">Any number typed or stored — formatting is stripped.</param>
    /// <returns>Digits only, with a <c>00</c> prefix dropped, an 11-digit national number starting with
    /// <c>0</c> mapped to <c>92</c>, and a 10-digit local number starting with <c>3</c> prefixed with
    /// <c>92</c>; <c>null</c> when what remains is not 11-15 digits.</returns>
    public static string? ToWhatsAppPhone(string? phone)
    {
        // A '+' and all spacing are dropped, and char.IsDigit also keeps decimal digits of other
        // scripts. A null or blank phone yields no digits and so returns null.
        string digits = string.IsNullOrWhiteSpace(phone) ? string.Empty : new string(phone.Where(char.IsDigit).ToArray());

        // An international-access 00 prefix carries no digits of the number itself.
        if (digits.StartsWith("00", StringComparison.Ordinal))
        {
            // For example, '0092 300 1234567' becomes '923001234567', which the national-number
            // test below then leaves alone.
            digits = digits[2..];
        }

        // For example, '0300-1234567' becomes '923001234567'.
        if (digits.Length == 11 && digits[0] == '0')
        {
            // A Pakistan national number with a leading 0 takes the country code in its place.
            digits = "92" + digits[1..];
        }
        else if (digits.Length == 10 && digits[0] == '3')
        {
            // For example, '300 1234567' becomes '923001234567'.
            digits = "92" + digits;
        }

        // E.164 allows at most 15 digits, and fewer than 11 is treated as incomplete.
        return digits.Length is >= 11 and <= 15 ? digits : null;
    }

    /// <summary>Builds the default message body sent with a WhatsApp invoice attachment.</summary>
    /// <param name="invoiceNumber">Register number such as <c>INV-0001</c>.</param>
    /// <param name="customerName">Customer on the PDF.</param>
    /// <param name="totalAmount">Invoice total in major currency units.</param>
    /// <param name="dueDate">Optional due date; omitted when <c>null</c>.</param>
    /// <param name="currencySymbol">Display prefix (e.g. <c>Rs</c>); default when omitted.</param>
    /// <returns>Plain text for the WhatsApp body.</returns>
    public static string BuildText(
        string invoiceNumber,
        string customerName,
        decimal totalAmount,
        DateTime? dueDate,
        string? currencySymbol = null)
    {
        // A blank symbol prints 'Rs '. Any other is trimmed and followed by one space.
        string symbol = string.IsNullOrWhiteSpace(currencySymbol) ? "Rs " : currencySymbol.Trim() + " ";
        // The date and the N2 amount are formatted in the current culture, so month names and
        // separators follow the host settings.
        string due = dueDate is { } d ? $" Due {d:dd MMM yyyy}." : string.Empty;
        return $"Invoice {invoiceNumber} for {customerName}. Amount {symbol}{totalAmount:N2}.{due}";
    }

    /// <summary>Builds the customer reminder message for an unpaid invoice.</summary>
    /// <param name="invoiceNumber">Register number such as <c>INV-0001</c>.</param>
    /// <param name="customerName">Customer on the invoice.</param>
    /// <param name="balanceDue">Unpaid balance in major currency units.</param>
    /// <param name="dueDate">Optional due date; omitted when <c>null</c>.</param>
    /// <param name="companyName">Sending company's name, signing the reminder.</param>
    /// <param name="currencySymbol">Display prefix (e.g. <c>Rs</c>); default when omitted.</param>
    /// <param name="today">The current date — the due phrase's "today" case is calendar-aware, and
    /// tests pin it; defaults to the local clock.</param>
    /// <returns>Plain text for the reminder, which invites the customer to ignore it once paid.</returns>
    public static string BuildReminderText(
        string invoiceNumber,
        string customerName,
        decimal balanceDue,
        DateTime? dueDate,
        string companyName,
        string? currencySymbol = null,
        DateTime? today = null)
    {
        string symbol = string.IsNullOrWhiteSpace(currencySymbol) ? "Rs " : currencySymbol.Trim() + " ";
        // Both sides are reduced to dates, so a due date later today still reads 'due today'.
        DateTime reference = (today ?? DateTime.Today).Date;
        DateTime? due = dueDate?.Date;
        // A due date before the reference day reads 'was due', on it 'is due today', and after it
        // 'is due on'. No due date adds nothing.
        string dueSentence = due is not { } dueAt
            ? string.Empty
            : dueAt < reference ? $", which was due on {dueAt:dd MMM yyyy}"
            : dueAt == reference ? ", which is due today"
            : $", which is due on {dueAt:dd MMM yyyy}";
        return $"Dear {customerName}, this is a friendly reminder from {companyName} that {symbol}{balanceDue:N2} " +
            $"is outstanding on invoice {invoiceNumber}{dueSentence}. Kindly arrange the payment. " +
            "If you have already paid, please ignore this message. Thank you.";
    }

    /// <summary>Builds the public chat URL a recipient opens; the text is URI-escaped into the link.</summary>
    /// <param name="whatsAppPhone">Digits as returned by <see cref="ToWhatsAppPhone" />.</param>
    /// <param name="text">Body to pre-fill in the WhatsApp chat window.</param>
    /// <returns><c>https://wa.me/{phone}?text={encoded}</c>.</returns>
    public static string BuildChatUrl(string whatsAppPhone, string text)
        => $"https://wa.me/{whatsAppPhone}?text={Uri.EscapeDataString(text)}";
}
