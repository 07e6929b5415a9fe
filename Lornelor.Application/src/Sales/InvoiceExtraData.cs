using System.Text.Json;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// The extra charges and tagged fields on an invoice are kept in the invoice's own columns as
/// small JSON lists: a charge carries its own account code, which is what
/// lets other charges be added later with no code change. These helpers turn that JSON back
/// into lines for editing, for posting, and for the printed invoice.
/// </summary>
public static class InvoiceExtraData
{
    /// <summary>One extra charge as stored: its name, the account it posts to, the amount and an optional note (an older stored row may have no note; reading it back is simply none).</summary>
    private sealed record StoredCharge(string Name, string AccountCode, decimal Amount, string? Description = null);

    /// <summary>
    /// Written in the same StoredCharge shape that Stored reads back, so the JSON keys follow that
    /// record's member names. Renaming a member would leave rows already saved with that value
    /// unread. Amounts are written exactly as given, so any rounding has to happen before this
    /// call. An empty list is written as an empty JSON array, not null.
    /// </summary>
    public static string ChargesJson(IEnumerable<(string Name, string AccountCode, decimal Amount, string? Description)> charges) =>
        JsonSerializer.Serialize(charges.Select(c => new StoredCharge(c.Name, c.AccountCode, c.Amount, c.Description)));

    /// <summary>What's stored as-is, keeping the account it posts to.</summary>
    private static List<StoredCharge> Stored(string? json) =>
        string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<List<StoredCharge>>(json!) ?? [];

    /// <summary>For editing: the charges as they were written, in the form the form uses, with their notes.</summary>
    public static IReadOnlyList<InvoiceChargeInput> Charges(string? json) =>
        Stored(json).Select(c => new InvoiceChargeInput(c.Name, c.Amount, c.Description)).ToList();

    /// <summary>For posting: the account, the line text (the name, with the note when there is one) and the amount that were stored.</summary>
    public static IEnumerable<(string AccountCode, string Description, decimal Amount)> Postings(string? json) =>
        Stored(json).Select(c => (c.AccountCode, string.IsNullOrWhiteSpace(c.Description) ? c.Name : Shorten(c.Name + ": " + c.Description!, 200), c.Amount));

    /// <summary>Cuts a text down to at most the given length, keeping its start.</summary>
    private static string Shorten(string text, int length) => text.Length <= length ? text : text[..length];

    /// <summary>A note trimmed and cut to what a note may run to, or none when it's all spaces.</summary>
    public static string? CleanDescription(string? description) =>
        string.IsNullOrWhiteSpace(description) ? null : Shorten(description.Trim(), 300);

    /// <summary>The values written against the fields that were tagged on this invoice.</summary>
    public static IReadOnlyList<InvoiceFieldValue> Fields(string? json) =>
        string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<List<InvoiceFieldValue>>(json!) ?? [];
}
