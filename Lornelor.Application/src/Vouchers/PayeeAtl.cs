namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// The wording the compliance columns carry, in one place.
///
/// SalesTaxAtlCheck has its filer/non-filer line for the tax invoice's eighth
/// row; this is the income-tax counterpart for the thirteenth. Invoice and
/// register read off the same strings.
/// </summary>
public static class PayeeAtl
{
    public const string Active = "Active";
    public const string NotOnList = "Not on the list";

    /// <summary>
    /// Maps true to Active, false to NotOnList and null to Unknown.
    /// </summary>
    public static string StatusOf(bool? onList) =>
        onList == true ? Active : onList == false ? NotOnList : Unknown;

    public const string Unknown = "Unknown";

    /// <summary>
    /// One merged cell's worth of it:
    /// "Income tax ATL: Not on the list (non-filer rate) · checked 18 Jun
    /// 2026, 11:54 AM · FBR list of 17 Jun 2026". Null until the book has
    /// been checked once, so a buyer who has never been looked at prints
    /// nothing.
    /// </summary>
    public static string? Text(string? status, DateTime? checkedAt, DateTime? listDate)
    {
        if (string.IsNullOrWhiteSpace(status)) return null;

        // Only the exact Active string prints "filer rate". Unknown prints as "Income tax ATL:
        // Unknown (non-filer rate)".
        var rate = status == Active ? "filer rate" : "non-filer rate";
        var text = $"Income tax ATL: {status} ({rate})";
        // Each part is added only when its date is present, so no separator is left dangling.
        if (checkedAt is { } when) text += $" · checked {when:dd MMM yyyy, hh:mm tt}";
        if (listDate is { } listed) text += $" · FBR list of {listed:dd MMM yyyy}";
        return text;
    }
}
