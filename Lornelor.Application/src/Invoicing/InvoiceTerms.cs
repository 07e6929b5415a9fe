namespace Lornelor.Application.Features.Invoicing;

/// <summary>The commercial terms an invoice prints and a collection is chased against.</summary>
public static class InvoiceTerms
{
    /// <summary>Longest payment term, in days, the Terms column prints.</summary>
    public const int MaxCreditDays = 365;

    /// <summary>The due date an existing invoice moves to when its invoice date is corrected.</summary>
    /// <param name="oldInvoiceDate">The invoice date as first recorded. Without it the due date is left
    /// as it stands.</param>
    /// <param name="newInvoiceDate">The corrected invoice date.</param>
    /// <param name="dueDate">The due date the invoice holds now.</param>
    /// <returns>The due date carried onto the corrected invoice date, or the due date unchanged where any
    /// date is missing or the invoice date did not change.</returns>
    /// <remarks>
    /// The term is held in days between the old invoice date and the due date and carried onto the new
    /// invoice date; a due date before the old invoice date counts as a term of zero days.
    /// </remarks>
    public static DateTime? FollowInvoiceDate(DateTime? oldInvoiceDate, DateTime? newInvoiceDate, DateTime? dueDate)
    {
        // Any missing date leaves the due date as it stands.
        if (oldInvoiceDate is not { } oldDate || newInvoiceDate is not { } newDate || dueDate is not { } due)
        {
            return dueDate;
        }

        // Only the calendar day counts, so a time-only change keeps the due date, its time of day
        // included.
        if (oldDate.Date == newDate.Date)
        {
            return dueDate;
        }

        // A due date before the invoice date holds no term.
        int toDueDays = Math.Max(0, (due.Date - oldDate.Date).Days);

        // For example, old date 1 Mar, due 31 Mar, new date 5 Mar: the 30-day term gives a due
        // date of 4 Apr. The result is at midnight.
        return newDate.Date.AddDays(toDueDays);
    }

    /// <summary>The Terms column of a printed invoice, from its payment term in days.</summary>
    /// <param name="invoiceDate">The invoice date.</param>
    /// <param name="dueDate">The due date; <c>null</c> for an invoice with no stated term.</param>
    /// <returns>"Credit (N days)" for a term of 1 to <see cref="MaxCreditDays" /> days, else "Credit".</returns>
    public static string Credit(DateTime invoiceDate, DateTime? dueDate)
    {
        if (dueDate is not { } due)
        {
            return "Credit";
        }

        int days = (due.Date - invoiceDate.Date).Days;

        // For example, 1 Jan to 31 Jan prints 'Credit (30 days)'. A due date on or before the
        // invoice date, or more than 365 days out, prints plain 'Credit'.
        return days is > 0 and <= MaxCreditDays ? $"Credit ({days} days)" : "Credit";
    }
}
