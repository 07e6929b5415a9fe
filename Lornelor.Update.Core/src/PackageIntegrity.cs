using System;
using System.IO;
using System.Security.Cryptography;

namespace Lornelor.Update.Core;

/// <summary>
/// The package zip is not signed itself; the signed manifest carries its SHA-256, and nothing is
/// installed from a zip whose hash differs.
/// </summary>
public static class PackageIntegrity
{
    /// <summary>
    /// True when the file's SHA-256 equals <paramref name="expectedSha256"/> (hex, any case).
    /// A missing file or a blank expected hash never matches.
    /// </summary>
    public static bool Matches(string path, string? expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256) || !File.Exists(path)) return false;

        byte[] hash;
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(path))
            hash = sha.ComputeHash(stream);

        var actual = BitConverter.ToString(hash).Replace("-", string.Empty);
        return string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
