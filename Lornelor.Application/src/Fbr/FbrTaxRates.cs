namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// The rates as FBR writes them ("0%", "0.5%" up to "25%", "Exempt"), sorted by value.
/// </summary>
public static class FbrTaxRates
{
    /// <summary>
    /// This is also what a blank rate means in NeedsSro, Normalize and TryCanonical.
    /// </summary>
    public const string Standard = "18%";

    public const string Exempt = "Exempt";

    /// <summary>The rates each Sale Type takes, when its list isn't to hand; most take them all.</summary>
    public static IReadOnlyList<string> ForSaleType(string? saleType) => saleType?.Trim().ToLowerInvariant() switch
    {
        null or "" => All,
        var s when s.StartsWith("goods at standard rate") => new[] { Standard },
        "goods at zero-rate" => new[] { "0%" },
        "exempt goods" => new[] { Exempt },
        "3rd schedule goods" => new[] { "25%", Standard, "5%" },
        "goods at reduced rate" => Order(new[] { "0.5%", "1%", "1.5%", "2%", "3%", "4.5%", "5%", "7%", "7.5%", "8%", "8.5%", "10%", "12%", "12.5%", "12.75%", "13%", "14%", "15%", "17%", Standard }),

        "services" => Order(new[] { Exempt, "18.5%", "17%", "16%", "15%", "5%", "0%" }),

        _ => All,
    };

    /// <summary>FBR's rates as the Sale Type's list gives them: a percentage or exempt.</summary>
    public static bool IsChargeable(string rate) => string.Equals(rate.Trim(), Exempt, StringComparison.OrdinalIgnoreCase)
        || (rate.Trim().EndsWith('%') && FbrInvoiceBuilder.TryParseRatePercent(rate, out _));

    /// <summary>High rates first; exempt, which has no value, last.</summary>
    public static IReadOnlyList<string> Order(IEnumerable<string> rates) => rates
        .Select(Normalize)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderByDescending(r => FbrInvoiceBuilder.TryParseRatePercent(r, out var p) ? p : -1)
        .ToList();

    /// <summary>Not a plain 18% line (or a goods sale type that never takes one), so it carries FBR's SRO.</summary>
    public static bool NeedsSro(string? rate, string? saleType)
    {
        // A blank rate counts as 18%, so only the sale type can make it need an SRO.
        var line = string.IsNullOrWhiteSpace(rate) ? Standard : rate.Trim();
        if (string.Equals(line, Exempt, StringComparison.OrdinalIgnoreCase)) return true;
        // Compared as a number, so any text that parses to 18 counts as the standard rate. Text
        // that doesn't parse and isn't Exempt falls through to the sale type.
        if (FbrInvoiceBuilder.TryParseRatePercent(line, out var percent) && percent != 18m) return true;

        // These goods sale types need an SRO even on an 18% line.
        return saleType?.Trim().ToLowerInvariant() is "goods at reduced rate" or "exempt goods" or "goods at zero-rate";
    }

    /// <summary>Matches FBR's own wording; anything else passes through for the user to check against FBR's list.</summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return Standard;

        var trimmed = value.Trim();
        // The known list wins first so FBR's own casing comes back, e.g. "exempt" becomes
        // "Exempt".
        var known = All.FirstOrDefault(r => r.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
        if (known is not null) return known;

        // Text that doesn't parse as a percentage is returned trimmed, not replaced.
        return FbrInvoiceBuilder.TryParseRatePercent(trimmed, out var percent)
            ? FbrScenarios.FormatRate(percent)
            : trimmed;
    }

    /// <summary>
    /// True when the value is one FBR wrote, so it can be normalised for a picker; false when it is free text,
    /// which both the picker and the normaliser leave untouched.
    /// </summary>
    public static bool TryCanonical(string? value, out string canonical)
    {
        // Blank gives Standard but returns false, so the caller can tell nothing was typed.
        if (string.IsNullOrWhiteSpace(value)) { canonical = Standard; return false; }

        canonical = Normalize(value);
        // Copied to a local because an out parameter can't be used inside a lambda.
        var resolved = canonical;
        // Any value that parses as a percentage counts, whether it is in All or not.
        return All.Any(r => r.Equals(resolved, StringComparison.OrdinalIgnoreCase))
            || FbrInvoiceBuilder.TryParseRatePercent(resolved, out _);
    }

    /// <summary>The full list, high first.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        "25%", "18.5%", "18%", "17%", "16%", "15%", "14%", "13%", "12.75%", "12.5%", "12%", "10%", "8.5%",
        "8%", "7.5%", "7%", "5%", "4.5%", "3%", "2%", "1.5%", "1%", "0.5%", "0%", "Exempt",
    ];
}
