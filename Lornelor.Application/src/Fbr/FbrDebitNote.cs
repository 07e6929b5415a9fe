using System.Text.Json;
using System.Text.Json.Nodes;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// A debit note: the document a return is reported with. It is built from the
/// sale's own FBR data — same fields and item shapes — with the returned
/// quantities and values pro-rated, and carries the sale's FBR invoice number
/// as its reference.
/// </summary>
public static class FbrDebitNote
{
    /// <summary>
    /// FBR (Sales Tax Rules 2006, rule 22): a debit note may be issued within 180
    /// days of the sale.
    /// </summary>
    public const int MaxDaysAfterSale = 180;

    /// <summary>
    /// Why posting this return date can't be allowed, or null when it can.
    /// </summary>
    public static string? CheckDates(DateTime saleDate, DateTime noteDate)
    {
        // Comparing dates only, so a note issued later on the same day as the sale, or earlier in
        // the clock, still passes.
        if (noteDate.Date < saleDate.Date)
            return "The debit note can't be dated before the sale.";
        // Day 180 itself is allowed and day 181 is refused. Both sides are midnight, so TotalDays
        // is a whole number.
        if ((noteDate.Date - saleDate.Date).TotalDays > MaxDaysAfterSale)
            return $"FBR accepts a debit note only within {MaxDaysAfterSale} days of the sale " +
                   $"(Sales Tax Rules 2006, rule 22). This sale was on {saleDate:dd MMM yyyy}.";
        return null;
    }

    public const string InvoiceType = "Debit Note";

    /// <summary>
    /// The reason written on the note when the caller gives none.
    /// </summary>
    public const string DefaultReason = "Goods Returned";

    // The value fields that pro-rate with the quantity coming back.
    private static readonly string[] ValueFields =
    [
        "valueSalesExcludingST",
        "fixedNotifiedValueOrRetailPrice",
        "salesTaxApplicable",
        "salesTaxWithheldAtSource",
        "furtherTax",
        "fedPayable",
        "discount",
        "totalValues",
    ];

    /// <summary>One line coming back to stock.</summary>
    /// <param name="ItemIndex">The line on the sale (0-based), so the rate, tax treatment and UOM are the sale's own.</param>
    /// <param name="Quantity">How much of it is coming back, in the item's UOM.</param>
    /// <param name="SoldQuantity">How much the sale shipped of it — null when the sale doesn't say, in which case the line's own quantity stands for it. The values pro-rate on this.</param>
    public sealed record ReturnedLine(int ItemIndex, decimal Quantity, decimal? SoldQuantity = null);

    /// <param name="Json">The debit note, for <c>FbrInvoice.Data</c> and the outbox.</param>
    /// <param name="Value">Total value of the return, for the bookkeeping.</param>
    /// <param name="SalesTax">Sales tax coming back with it, for the bookkeeping.</param>
    public sealed record Built(string Json, decimal Value, decimal SalesTax);

    /// <summary>The debit note — or the reason it can't be built.</summary>
    /// <param name="saleJson">The sale's own FBR data, so no rebuild drifts from it.</param>
    /// <param name="saleFbrNumber">The sale's FBR invoice number — the debit note carries it, which is how FBR ties it back.</param>
    /// <param name="noteDate">The date the debit note is issued.</param>
    /// <param name="lines">What's coming back, and from which of the sale's lines.</param>
    /// <param name="reason">Why the goods came back; <see cref="DefaultReason"/> when none is given.</param>
    /// <param name="remarks"><c>reasonRemarks</c> — defaults to the reason itself.</param>
    public static Result<Built> Build(string saleJson, string? saleFbrNumber, DateTime noteDate, IReadOnlyList<ReturnedLine> lines, string? reason = null, string? remarks = null, DateTime? utcNow = null)
    {
        // The reference number is what ties the note to the sale, so without it there is nothing
        // to post against.
        if (string.IsNullOrWhiteSpace(saleFbrNumber))
            return Result.Failure<Built>("The sale has no FBR invoice number, so a debit note can't be posted against it.");
        if (lines.Count == 0)
            return Result.Failure<Built>("Add the items coming back.");

        JsonObject invoice;
        try
        {
            // Parse gives null for a bare JSON null and an array or value for other roots;
            // throwing here sends those to the same failure as malformed text.
            invoice = JsonNode.Parse(saleJson) as JsonObject ?? throw new FormatException();
        }
        catch (Exception)
        {
            return Result.Failure<Built>("The sale's FBR data couldn't be read, so a debit note can't be built from it.");
        }
        if (invoice["items"] is not JsonArray items)
            return Result.Failure<Built>("The sale's FBR data has no items.");

        var newItems = new JsonArray();
        decimal value = 0, salesTax = 0;
        foreach (var line in lines)
        {
            // Checks the range first, so indexing never throws; a line that isn't an object is
            // refused like a missing one.
            if (line.ItemIndex < 0 || line.ItemIndex >= items.Count || items[line.ItemIndex] is not JsonObject orig)
                return Result.Failure<Built>("An item isn't on the sale.");
            var sold = Number(orig["quantity"]);
            if (sold <= 0)
                return Result.Failure<Built>("An item on the sale has no quantity.");
            // A SoldQuantity of zero or less counts as not given. Either way shipped is above
            // zero, so the division below can't divide by zero.
            var shipped = line.SoldQuantity is > 0 ? line.SoldQuantity.Value : sold;   // what the sale actually shipped
            // Returning the whole shipped amount is allowed; zero, negative or more than shipped
            // is not.
            if (line.Quantity <= 0 || line.Quantity > shipped)
                return Result.Failure<Built>($"Return at most {shipped:0.####} of {orig["productDescription"]?.GetValue<string>()}.");

            // Pro-rated on the shipped count, and the tax with it.
            var fraction = line.Quantity / shipped;
            // A JsonNode can have only one parent, so the sale's item must be cloned before it
            // goes into the new array.
            var note = (JsonObject)orig.DeepClone();
            note["quantity"] = Math.Round(sold * fraction, 4);
            // Keys the sale leaves out, or sets to JSON null, stay that way. A value of 1000 at
            // 0.25 becomes 250.00.
            foreach (var key in ValueFields)
                if (note[key] is not null)
                    note[key] = Math.Round(Number(note[key]) * fraction, 2);

            // extraTax is often empty — scaling an empty string is nonsense;
            // decimals scale, anything else travels unscaled.
            if (note["extraTax"] is JsonValue ex && ex.TryGetValue<decimal>(out var extra) && extra != 0)
                note["extraTax"] = Math.Round(extra * fraction, 2);

            // The totals add up values already rounded per line, so they match the lines on the
            // note.
            value += Number(note["valueSalesExcludingST"]);
            salesTax += Number(note["salesTaxApplicable"]);
            newItems.Add(note);
        }

        // Title: what makes it a debit note, and which invoice it belongs to.
        invoice["invoiceType"] = InvoiceType;
        invoice["reason"] = string.IsNullOrWhiteSpace(reason) ? DefaultReason : reason.Trim();
        // Falls back to the reason as written on the note, after the trim or the default.
        invoice["reasonRemarks"] = string.IsNullOrWhiteSpace(remarks) ? invoice["reason"]!.GetValue<string>() : remarks.Trim();
        invoice["invoiceRefNo"] = saleFbrNumber.Trim();
        // utcNow lets the caller fix the clock; otherwise the current UTC time is used.
        invoice["invoiceDate"] = FbrInvoiceDate.Format(noteDate, utcNow ?? DateTime.UtcNow);
        // Only the returned lines remain. Every other field of the sale is carried over as it was.
        invoice["items"] = newItems;

        return Result.Success(new Built(
            invoice.ToJsonString(),
            Math.Round(value, 2), Math.Round(salesTax, 2)));
    }

    /// <summary>
    /// Takes a JSON number or a numeric string; "1,250.50" reads as 1250.50. Missing, null or
    /// unreadable values count as 0.
    /// </summary>
    private static decimal Number(JsonNode? node) =>
        node switch
        {
            JsonValue v when v.TryGetValue<decimal>(out var d) => d,
            JsonValue v when v.TryGetValue<double>(out var f) => (decimal)f,
            JsonValue v when v.TryGetValue<string>(out var s) && decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var p) => p,
            _ => 0,
        };
}
