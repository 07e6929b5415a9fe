using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lornelor.Application.Common.Licensing;

/// <summary>One row of the key allowlist — the keys LORNELOR issued.</summary>
/// <param name="Key">Normalized key.</param>
/// <param name="Fingerprint">Bound hardware fingerprint, null when any machine may use it.</param>
public sealed record LicenseAllowlistEntry(string Key, string? Fingerprint);

public static class LicenseAllowlistParser
{
    /// <summary>
    /// Parses an allowlist in any shape anyone would write — one key per line, CSV, or
    /// JSON: a bare array, an array of <c>{ key, fingerprint }</c>, an array of plain
    /// key strings, or an object wrapping one of those under a common name
    /// (<c>keys</c> or <c>licenseKeys</c>).
    /// </summary>
    public static IReadOnlyList<LicenseAllowlistEntry> Parse(string? content)
    {
        var entries = new List<LicenseAllowlistEntry>();
        // Null, empty or whitespace-only content gives an empty list.
        if (string.IsNullOrWhiteSpace(content)) return entries;

        var trimmed = content.Trim();
        // JSON is tried only when the text opens like JSON. A document that yields no keys still
        // goes on to the text split below.
        if (trimmed.StartsWith('{') || trimmed.StartsWith('['))
        {
            try
            {
                // Comments and trailing commas are tolerated, since hand-edited lists often carry
                // them.
                using var doc = JsonDocument.Parse(trimmed,
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                CollectFromJson(doc.RootElement, entries);
                if (entries.Count > 0) return Dedup(entries);
            }
            catch (JsonException)
            {
                // Not JSON after all — fall through to the text formats below.
            }
        }

        // Splitting on commas and semicolons tries each CSV field as a key. Fields that aren't
        // keys drop out in TryAddKey. Text rows never carry a fingerprint.
        foreach (var line in trimmed.Split(['\r', '\n', ',', ';'],
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            TryAddKey(line, null, entries);
        return Dedup(entries);
    }

    /// <summary>
    /// The allowlist row for a license key, normalized the same way it's checked, or null
    /// when the key isn't on the list.
    /// </summary>
    public static LicenseAllowlistEntry? Find(IEnumerable<LicenseAllowlistEntry> entries, string? licenseKey)
    {
        var normalized = LicenseKeyGenerator.Normalize(licenseKey);
        // Lookup goes through the same normalization as parsing, so lowercase or undashed input
        // still matches. A badly shaped key returns null without scanning.
        return normalized.Length == 0 ? null : entries.FirstOrDefault(e => e.Key == normalized);
    }

    private static void CollectFromJson(JsonElement element, List<LicenseAllowlistEntry> entries)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray()) CollectFromJson(item, entries);
                break;
            case JsonValueKind.Object:
                // Only "key" or "Key" marks an entry, unlike the case-insensitive wrapper names.
                // An object holding a key isn't searched for nested wrappers.
                if (element.TryGetProperty("key", out var keyProp) || element.TryGetProperty("Key", out keyProp))
                {
                    string? fingerprint = null;
                    if (element.TryGetProperty("fingerprint", out var fp) ||
                        element.TryGetProperty("Fingerprint", out fp))
                        fingerprint = fp.GetString();
                    TryAddKey(keyProp.GetString(), fingerprint, entries);
                }
                else
                {
                    foreach (var property in element.EnumerateObject())
                        if (IsKeysProperty(property.Name)) CollectFromJson(property.Value, entries);
                }
                break;
            case JsonValueKind.String:
                TryAddKey(element.GetString(), null, entries);
                break;
        }
    }

    private static bool IsKeysProperty(string name) =>
        name.Equals("keys", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("licenseKeys", StringComparison.OrdinalIgnoreCase);

    private static void TryAddKey(string? key, string? fingerprint, List<LicenseAllowlistEntry> entries)
    {
        var normalized = LicenseKeyGenerator.Normalize(key);
        if (normalized.Length == 0) return; // not a key at all — comments, headers, blanks
        // A blank fingerprint counts as none.
        var fp = string.IsNullOrWhiteSpace(fingerprint) ? null : fingerprint.Trim();
        entries.Add(new LicenseAllowlistEntry(normalized, fp));
    }

    /// <summary>
    /// Ordinal comparison is enough because every key is already normalized to uppercase.
    /// </summary>
    private static IReadOnlyList<LicenseAllowlistEntry> Dedup(List<LicenseAllowlistEntry> entries)
    {
        var byKey = new Dictionary<string, LicenseAllowlistEntry>(StringComparer.Ordinal);
        // Last entry for a key wins.
        foreach (var entry in entries) byKey[entry.Key] = entry;
        return byKey.Values.ToList();
    }
}
