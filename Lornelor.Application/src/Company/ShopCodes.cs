using System.Text;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Company;

/// <summary>
/// The shop code a client signs in with, and with which support reaches their account
/// from the admin portal.
/// </summary>
public static class ShopCodes
{
    /// <summary>
    /// The shortest a code may be.
    /// </summary>
    public const int MinLength = 3;

    /// <summary>The longest a code may be.</summary>
    public const int MaxLength = 24;

    /// <summary>
    /// The free text with everything but A-Z and 0-9 taken out, upper-cased, single dashes
    /// between words: "Al-Noor Pharmacy #2" -> "AL-NOOR-PHARMACY-2".
    /// </summary>
    public static string Normalize(string? text)
    {
        var sb = new StringBuilder();

        // Null reads as empty, and text is upper-cased before filtering so lower-case letters
        // survive. Letters outside A-Z are dropped.
        foreach (var ch in (text ?? "").Trim().ToUpperInvariant())
        {
            if (ch is (>= 'A' and <= 'Z') or (>= '0' and <= '9'))
            {
                sb.Append(ch);
                continue;
            }

            // A run of anything else is one dash, and it never leads.
            if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }

        // This drops a trailing dash, as in "Shop!" giving "SHOP".
        var result = sb.ToString().Trim('-');

        // Cutting to 24 can end on a dash, so that dash is trimmed too, and the result may be
        // shorter than 24.
        return result.Length <= MaxLength ? result : result[..MaxLength].TrimEnd('-');
    }

    /// <summary>
    /// Valid once normalised: at least 3 characters, at most 24, A-Z, 0-9 and dashes,
    /// not leading or trailing a dash.
    /// </summary>
    public static bool IsValid(string? code)
        => code is { Length: >= MinLength and <= MaxLength }
           && Normalize(code) == code;

    /// <summary>
    /// An unused code for a new shop: the normalised name, with -2, -3 and so on on the end
    /// until it is not taken.
    /// </summary>
    public static async Task<string> GenerateAsync(
        IApplicationDbContext db, string? shopName, CancellationToken ct)
    {
        var stem = Normalize(shopName);

        // A stem that is too short gets "-SHOP" added, so "AB" becomes "AB-SHOP".
        if (stem.Length < MinLength) stem = (stem + "-SHOP").Trim('-');
        // Capping the stem at 20 leaves room for a suffix of up to 4 characters, such as "-999".
        if (stem.Length > MaxLength - 4) stem = stem[..(MaxLength - 4)].TrimEnd('-');

        // Rows hidden by query filters still hold their codes. Companies and clients draw on one
        // set of codes, so both are read.
        var taken = await db.Companies.IgnoreQueryFilters()
            .Where(c => c.Code != null && (c.Code == stem || c.Code.StartsWith(stem + "-")))
            .Select(c => c.Code!)
            .ToListAsync(ct);

        taken.AddRange(await db.Clients.IgnoreQueryFilters()
            .Where(c => c.Code != null && (c.Code == stem || c.Code.StartsWith(stem + "-")))
            .Select(c => c.Code!)
            .ToListAsync(ct));

        if (!taken.Contains(stem)) return stem;

        // The loop always ends, because only a finite list is taken.
        for (var n = 2; ; n++)
        {
            var candidate = $"{stem}-{n}";
            if (!taken.Contains(candidate)) return candidate;
        }
    }
}
