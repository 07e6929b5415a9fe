namespace Lornelor.Application.Common.Licensing;

/// <summary>
/// Reads a license key into its bare form, whatever it's punctuated with, or answers
/// an empty string when it couldn't be one. Whether LORNELOR issued it is for the server to answer.
/// </summary>
public static class LicenseKeys
{
    /// <summary>
    /// Drops dashes, underscores and all whitespace, uppercases, and wants 16 ASCII letters or
    /// digits. Anything else gives an empty string.
    /// </summary>
    public static string Normalize(string? key)
    {
        var chars = (key ?? "").ToUpperInvariant()
            .Where(c => c != '-' && c != '_' && !char.IsWhiteSpace(c)).ToArray();
        var raw = new string(chars);
        var bare = raw.StartsWith("LORNELOR", StringComparison.Ordinal) ? raw["LORNELOR".Length..] : raw;
        // This accepts any ASCII letter or digit, a wider set than the generator's alphabet.
        if (bare.Length != 16 || !bare.All(char.IsAsciiLetterOrDigit)) return "";
        return $"LORNELOR-{bare[..4]}-{bare.Substring(4, 4)}-{bare.Substring(8, 4)}-{bare[12..]}";
    }
}
