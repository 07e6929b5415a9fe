using System.Text.RegularExpressions;

namespace Lornelor.Application.Features.Products;

/// <summary>
/// Suggested codes are sequential "P-0001", "P-0002"… numbered from the highest integer already used by any existing
/// "P-####" code, independent of other code formats (so "IPH-14" doesn't shift the numbering). A suggestion that is
/// already taken is skipped.
/// </summary>
public static partial class ProductCodeSuggester
{
    /// <summary>Returns the next "P-####" code — one greater than the highest P-number already present in <paramref name="existingCodes" />, else "P-0001".</summary>
    public static string Next(IEnumerable<string> existingCodes)
    {
        // Blank entries are dropped and the rest trimmed, so " P-0004 " counts the same as
        // "P-0004".
        var codes = existingCodes.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).ToList();
        // Case-insensitive, so an existing "p-0005" also blocks the suggestion "P-0005".
        var taken = new HashSet<string>(codes, StringComparer.OrdinalIgnoreCase);
        var candidate = NextNumber(codes);
        while (taken.Contains(Format(candidate)))
        {
            candidate++;
        }
        return Format(candidate);
    }

    /// <summary>One more than the highest integer that any "P-" style code in <paramref name="existingCodes" /> carries (1 when none). "P-0007" → 8.</summary>
    public static int NextNumber(IEnumerable<string> existingCodes)
    {
        var max = 0;
        foreach (var code in existingCodes)
        {
            // A null entry is read as empty and never matches.
            var match = Numbered().Match(code?.Trim() ?? string.Empty);
            if (match.Success && int.TryParse(match.Groups[1].Value, out var n) && n > max)
            {
                max = n;
            }
        }
        // The regex allows at most 9 digits, so max stays at or below 999,999,999 and max + 1
        // cannot overflow.
        return max + 1;
    }

    /// <summary>Zero-pads to "P-" plus 4 digits; widens automatically past 9999 (e.g. 12000 → "P-12000").</summary>
    public static string Format(int number) => $"P-{number:D4}";

    // Only a purely numeric code, optionally behind a "P"/"P-" prefix — so existing product codes that use another prefix
    // (BAG-001, BELT-007, …) don't drag the P-numbering around. "P12513" is read as P-12513.
    [GeneratedRegex(@"^(?:P-?)?(\d{1,9})$", RegexOptions.IgnoreCase)]
    private static partial Regex Numbered();
}
