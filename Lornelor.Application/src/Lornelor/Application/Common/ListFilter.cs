namespace Lornelor.Application.Common;

/// <summary>
/// The filters the portal's list pages offer, carried to the server rather than re-applied
/// to whatever page happened to be loaded.
///
/// Every parameter is optional and adds exactly one <c>WHERE</c> term when it is present,
/// so a page that sends nothing gets back the rows it always did.
/// </summary>
public sealed record ListFilter(
    DateTime? From = null,
    DateTime? To = null,
    string? Party = null,
    string? Product = null,
    decimal? MinAmount = null,
    decimal? MaxAmount = null,
    string? Status = null)
{
    /// <summary>
    /// Whitespace-only text counts as absent, matching Term, so such a filter adds no terms.
    /// </summary>
    public bool IsEmpty
        => From is null && To is null && string.IsNullOrWhiteSpace(Party)
           && string.IsNullOrWhiteSpace(Product) && MinAmount is null && MaxAmount is null
           && string.IsNullOrWhiteSpace(Status);

    /// <summary>
    /// Lowercases with the current culture. Blank input yields null, meaning "no term".
    /// </summary>
    public static string? Term(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim().ToLower();

    public string? PartyTerm => Term(Party);
    public string? ProductTerm => Term(Product);

    /// <summary>
    /// The window as an inclusive range, ready to compare against a Date column.
    /// Kept here so the From/To semantics cannot drift between one page and the next:
    /// From is its first day, To is its LAST day - naming the same day twice gives that day.
    /// </summary>
    public DateTime? FromDate => From?.Date;
    /// <summary>
    /// To's time is dropped, and the end is the day's last tick. A To at 14:00 gives
    /// 23:59:59.9999999 that same day.
    /// </summary>
    public DateTime? ToEnd => To?.Date.AddDays(1).AddTicks(-1);
}
