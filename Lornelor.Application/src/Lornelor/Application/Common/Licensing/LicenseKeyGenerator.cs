using System.Security.Cryptography;
using System.Text;

namespace Lornelor.Application.Common.Licensing;

/// <summary>
/// Create and check the license keys LORNELOR sells and enforces.
///
/// A key is bought for an account rather than a build, so it stands apart from the app
/// version (for example, LORNELOR-Q3K4-9F7R-TS24-W9BJ, rather than a version with two of its
/// digits taken out). It's random rather than signed, so its only way to be made valid
/// is to have been recorded: only keys LORNELOR issued are in the server's list, which means
/// a copied library has nothing to mint more.
/// </summary>
public static class LicenseKeyGenerator
{
    /// <summary>The prefix every key carries.</summary>
    public const string Prefix = "LORNELOR";

    /// <summary>
    /// The alphabet with 0, 1, I and O left out, which keeps it unambiguous: a key is read
    /// and retyped more often than anything else, so no character shares a shape with another.
    /// </summary>
    private const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    /// <summary>
    /// Four groups of four from a 32-character alphabet gives 32^16, that is 2^80, possible keys.
    /// </summary>
    private const int GroupCount = 4;
    private const int GroupLength = 4;

    /// <summary>
    /// A new random key.
    /// </summary>
    public static string Create()
    {
        var chars = new char[GroupCount * GroupLength];
        var bytes = RandomNumberGenerator.GetBytes(chars.Length);
        for (var index = 0; index < chars.Length; index++)
            chars[index] = Alphabet[bytes[index] % Alphabet.Length];
        var part = new string(chars);
        return $"{Prefix}-{part[..4]}-{part.Substring(4, 4)}-{part.Substring(8, 4)}-{part[12..]}";
    }

    /// <summary>
    /// The key reduced to its characters, with or without its dashes, spaces, lowercase
    /// or its prefix.
    ///
    /// Empty when what's left isn't the right shape: that means nothing LORNELOR issued can
    /// be this, and anything else is read by the server against its list.
    /// </summary>
    public static string Normalize(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return string.Empty;

        var sb = new StringBuilder(key.Length);
        // Only '-', '_' and space are dropped. Tabs or other whitespace stay in and make the
        // length check fail.
        foreach (var c in key.Trim().ToUpperInvariant())
        {
            if (c is '-' or '_' or ' ') continue;
            sb.Append(c);
        }
        var raw = sb.ToString();
        // The prefix is an allowance, not a requirement, so it's taken off rather than checked.
        if (raw.StartsWith(Prefix, StringComparison.Ordinal)) raw = raw[Prefix.Length..];

        // After the prefix comes off, exactly 16 characters must be left.
        if (raw.Length != GroupCount * GroupLength) return string.Empty;
        foreach (var c in raw)
            if (!Alphabet.Contains(c)) return string.Empty;

        // For example, "q3k4 9f7r ts24 w9bj" becomes LORNELOR-Q3K4-9F7R-TS24-W9BJ.
        return $"{Prefix}-{raw[..4]}-{raw.Substring(4, 4)}-{raw.Substring(8, 4)}-{raw.Substring(12, 4)}";
    }

    /// <summary>Whether the key is the right shape on its own; the rest needs its list.</summary>
    public static bool IsValid(string? key) => Normalize(key).Length > 0;
}
