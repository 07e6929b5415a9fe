using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Parties;

/// <summary>Derives the next unique business/code number for customers and suppliers.</summary>
public static partial class PartyCodes
{
    /// <summary>
    /// Keep prefixes upper-case, because the lookup matches them against upper-cased codes.
    /// </summary>
    public const string CustomerPrefix = "CUST";
    public const string SupplierPrefix = "SUP";

    /// <summary>
    /// Next code for the company: scans existing numbered codes (<c>PREFIX-NNNN</c>),
    /// case-insensitively so <c>cust-0009</c> counts, and returns one past the highest
    /// used number. Manually entered codes (<c>WOW-2026</c>, <c>RK001</c>) are left alone.
    /// </summary>
    public static async Task<string> NextAsync(IApplicationDbContext db, Guid companyId, bool isCustomer, CancellationToken ct)
    {
        var prefix = isCustomer ? CustomerPrefix : SupplierPrefix;
        var like = prefix + "-%";

        // Query filters are ignored so that codes on rows those filters hide still count as used.
        var existing = isCustomer
            ? await db.Customers.IgnoreQueryFilters().Where(c => c.CompanyId == companyId && EF.Functions.Like(c.Code.ToUpper(), like)).Select(c => c.Code).ToListAsync(ct)
            : await db.Suppliers.IgnoreQueryFilters().Where(s => s.CompanyId == companyId && EF.Functions.Like(s.Code.ToUpper(), like)).Select(s => s.Code).ToListAsync(ct);

        return Next(prefix, existing);
    }

    /// <summary>Pure: the next code from an existing list. Exposed for testing.</summary>
    public static string Next(string prefix, IEnumerable<string> existingCodes)
    {
        // Track every code seen (manual or generated) so a suggestion never collides with one.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Starting at zero means an empty list gives CUST-0001.
        var max = 0;

        foreach (var raw in existingCodes)
        {
            var c = raw?.Trim() ?? string.Empty;
            if (c.Length == 0) continue;
            used.Add(c);

            var m = NumberedRegex().Match(c);
            // Codes with another prefix, or with numbers too large for int, stay in used but don't
            // raise max.
            if (m.Success
                && string.Equals(m.Groups[1].Value, prefix, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(m.Groups[2].Value, out var n)
                && n > max)
                max = n;
        }

        for (var n = max + 1; ; n++)
        {
            // D4 pads to at least four digits. For example, max 9 gives CUST-0010 and max 9999
            // gives CUST-10000.
            var candidate = $"{prefix}-{n:D4}";
            if (!used.Contains(candidate)) return candidate;
        }
    }

    // Letters, a dash, then a run of digits — the generated format. Case-insensitive so
    // legacy rows stored as "cust-0009" still count towards the sequence.
    [GeneratedRegex(@"^([A-Za-z]+)-(\d+)$")]
    private static partial Regex NumberedRegex();
}
