using System.Text.RegularExpressions;
using Lornelor.Application.Features.Fbr;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// The shapes field values must have before they're written into a sheet — checked as the file is
/// generated, so a typo surfaces as a message instead of an opaque FBR rejection halfway through the upload.
/// Pure functions.
/// </summary>
public static partial class ImportFormats
{
    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s.]{2,}$")]
    private static partial Regex EmailShape();

    [GeneratedRegex(@"^\d{4}\.\d{4}$")]
    private static partial Regex HsShape();

    /// <summary>
    /// Only spaces and dashes are removed. Any other separator stays in and then fails AllDigits.
    /// </summary>
    private static string Digits(string text) => new(text.Where(c => c is not (' ' or '-')).ToArray());

    /// <summary>
    /// The length check rejects values like "--", which strip to empty and would otherwise pass,
    /// since All is true on an empty string.
    /// </summary>
    private static bool AllDigits(string text) => text.Length > 0 && text.All(char.IsAsciiDigit);

    /// <summary>An email shape (user@host.tld) — null when it's blank or plausible.</summary>
    public static string? Email(string? text)
    {
        var value = (text ?? "").Trim();
        return value.Length == 0 || EmailShape().IsMatch(value)
            ? null
            : $"Email \"{value}\" doesn't look like an email address (e.g. ali@example.com).";
    }

    /// <summary>A CNIC is exactly 13 digits (dashes allowed). Null when blank or right.</summary>
    public static string? Cnic(string? text)
    {
        var value = (text ?? "").Trim();
        if (value.Length == 0) return null;
        var digits = Digits(value);
        return AllDigits(digits) && digits.Length == 13
            ? null
            : $"CNIC \"{value}\" should have 13 digits (e.g. 35202-1234567-1).";
    }

    /// <summary>A sales-tax registration number (STRN) is 13 digits. Null when blank or right.</summary>
    public static string? Strn(string? text)
    {
        var value = (text ?? "").Trim();
        if (value.Length == 0) return null;
        var digits = Digits(value);
        return AllDigits(digits) && digits.Length == 13
            ? null
            : $"STRN \"{value}\" should have 13 digits.";
    }

    /// <summary>An NTN is 7 or 8 digits, or a 13-digit CNIC. Null when blank or right.</summary>
    public static string? Ntn(string? text)
    {
        var value = (text ?? "").Trim();
        if (value.Length == 0) return null;
        var digits = Digits(value);
        // "1234567-8" gives 8 digits and passes. "35202-1234567-1" gives 13 and passes as a CNIC.
        return AllDigits(digits) && digits.Length is 7 or 8 or 13
            ? null
            : $"NTN \"{value}\" should be 7 or 8 digits (e.g. 1234567-8), or a 13-digit CNIC.";
    }

    /// <summary>
    /// The grouped form of an HS code (1006.3000): a bare 8-digit code is regrouped, anything else kept as
    /// typed and flagged. <paramref name="normalized"/> is the value to write into the file.
    /// </summary>
    public static string? HsCode(string? text, out string? normalized)
    {
        var value = (text ?? "").Trim();
        // An invalid code is still written as typed, trimmed. Only a blank code becomes null.
        normalized = value.Length == 0 ? null : value;
        if (value.Length == 0 || HsShape().IsMatch(value)) return null;
        // Only a bare 8-digit code is regrouped: "10063000" becomes "1006.3000". Codes with other
        // separators are flagged.
        if (value.Length == 8 && AllDigits(value))
        {
            normalized = value[..4] + "." + value[4..];
            return null;
        }
        return $"HS code \"{value}\" should look like 1006.3000 (4 digits, a dot, 4 digits).";
    }

    /// <summary>A measuring unit LORNELOR knows — FBR's own list or one of the shop's units. Null when blank or known.</summary>
    public static string? Unit(string? text, IEnumerable<string> shopUnits)
    {
        var value = (text ?? "").Trim();
        if (value.Length == 0) return null;
        var known = KnownUnits(shopUnits);
        // The match ignores case, so "pcs" and "Kg" are accepted.
        if (known.Contains(value)) return null;
        return $"Unit \"{value}\" isn't one LORNELOR knows: use PCS or one of FBR's units (KG, Pieces, Bag, Liter …), or add it in Items › Units first.";
    }

    /// <summary>FBR's measuring-unit dictionary plus the shop's own units.</summary>
    public static HashSet<string> KnownUnits(IEnumerable<string> shopUnits)
    {
        // PCS and KGS are accepted in addition to FBR's list. Shop units are trimmed, and blank
        // ones are skipped.
        var known = new HashSet<string>(FbrUnitsOfMeasure.All, StringComparer.OrdinalIgnoreCase) { "PCS", "KGS" };
        foreach (var unit in shopUnits)
            if (!string.IsNullOrWhiteSpace(unit)) known.Add(unit.Trim());
        return known;
    }
}
