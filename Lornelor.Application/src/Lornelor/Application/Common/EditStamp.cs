using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace Lornelor.Application.Common;

/// <summary>
/// A stamp fingerprints field values in the order given. A client that sends no stamp is never told
/// of a clash.
/// </summary>
public static class EditStamp
{
    public static string Of(params object?[] fields)
    {
        // The unit separator keeps ("ab","c") apart from ("a","bc"). Null and "" stamp alike, and
        // invariant culture keeps stamps stable across server cultures.
        var canonical = string.Join('\u001f', fields.Select(f => f switch
        {
            null => "",
            decimal d => d.ToString(CultureInfo.InvariantCulture),
            IFormattable i => i.ToString(null, CultureInfo.InvariantCulture),
            _ => f.ToString()!,
        }));
        // Keeps 16 hex chars, which is 64 bits of the SHA-256. Clash compares ordinally, so
        // clients must echo the uppercase stamp unchanged.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))[..16];
    }

    /// <summary>Null when the stamps agree; otherwise the sentence to show - the record,
    /// not the cause, so the reply does not confess what else is going on.</summary>
    public static string? Clash(string? sentStamp, string currentStamp, string what)
        => !string.IsNullOrEmpty(sentStamp) && sentStamp != currentStamp
            ? "Someone else changed this " + what + " after you opened it. Close it and open it again to see their change, then make yours."
            : null;
}
