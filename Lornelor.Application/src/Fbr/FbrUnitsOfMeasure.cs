namespace Lornelor.Application.Features.Fbr;

/// <summary>PRAL's quantity-unit list.</summary>
public static class FbrUnitsOfMeasure
{
    /// <summary>
    /// Blank input maps to this, and ShortName shows it as "PCS".
    /// </summary>
    public const string Default = "Numbers, pieces, units";

    /// <summary>The value FBR expects; anything else passes through for the user to choose from its list.</summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return Default;

        var trimmed = value.Trim();
        var known = All.FirstOrDefault(u => u.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
        return known ?? trimmed;
    }

    /// <summary>
    /// Both spellings are separate entries ("Liter" and "Litre", "Meter" and "Metre"). Lookups
    /// ignore case and return the entry as written here, and Same doesn't treat the two spellings
    /// as one.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Default, "Number", "Pieces", "KG", "Kilogram", "Gram", "Liter", "Litre", "Millilitre", "Gallon", "Meter", "Metre",
        "Foot", "Square Metre", "Square Meter", "Square Foot", "Sq Yard", "Cubic Metre", "Dozen", "Pair", "Packs", "SET",
        "Bag", "Barrels", "Carat", "Pound", "KWH", "Mega Watt", "MMBTU", "MT", "Tonne", "40KG", "Thousand Unit",
        "Timber Logs", "Bill of lading", "Others",
    ];

    /// <summary>The unit as written, or PCS where there is none or it is FBR's default unit.</summary>
    public static string ShortName(string? value)
        => string.IsNullOrWhiteSpace(value) || value.Trim().Equals(Default, StringComparison.OrdinalIgnoreCase)
            ? "PCS"
            : value.Trim();

    /// <summary>Whether two units name the same thing; kilogram, kgs and KG count as one.</summary>
    public static bool Same(string? a, string? b) => ComparableName(a) == ComparableName(b);

    /// <summary>
    /// ShortName runs first, so blank and Default both become "pcs" and compare equal. Only
    /// "kilogram" and "kgs" fold to "kg".
    /// </summary>
    internal static string ComparableName(string? u) => ShortName(u).Trim().ToLowerInvariant() is "kilogram" or "kgs" ? "kg" : ShortName(u).Trim().ToLowerInvariant();

    /// <summary>
    /// The item's factor when it has one, otherwise 1 when FBR's unit is the same unit as the item's own,
    /// otherwise 0.
    /// </summary>
    public static decimal FactorOrSame(decimal factor, string? fbrUnit, string? ownUnit)
        => factor > 0
            ? factor
            : !string.IsNullOrWhiteSpace(fbrUnit) && Same(fbrUnit, ownUnit) ? 1m : 0;

    /// <summary>
    /// True when the line has an FBR unit of its own but no quantity in it. A line whose FBR unit is its
    /// own unit needs nothing, the quantity converts.
    /// </summary>
    public static bool FbrQuantityMissing(string? fbrUnit, decimal? fbrQuantity, string? ownUnit)
        => !string.IsNullOrWhiteSpace(fbrUnit) && fbrQuantity is not > 0 && !Same(fbrUnit, ownUnit);

    /// <summary>
    /// A warning where "Carat" is picked for anything outside HS chapter 71, since it is FBR's unit for gems,
    /// not for cartons.
    /// </summary>
    public static string? CaratWarning(string? unit, string? fbrUnit, string? hsCode)
    {
        // Only digits are kept, so "7113.1100" is read as "71131100". A blank HS code never starts
        // with 71.
        var digits = new string((hsCode ?? string.Empty).Where(char.IsDigit).ToArray());
        // Null when neither the item's unit nor the FBR unit is Carat.
        if (digits.StartsWith("71") || !(Same(unit, "Carat") || Same(fbrUnit, "Carat"))) return null;

        return "Carat is FBR's unit for gems (0.2 gram), not cartons. FBR has no carton unit: keep the item in "
            + "your own unit (e.g. CTN, from Items › Units) and send FBR its weight (KG), volume (Liter) or count "
            + "(Pieces / Packs) as UOM (FBR), with how many are in one carton.";
    }

    /// <summary>The error gate's message; names what it asks for rather than parroting the service.</summary>
    public static string FbrQuantityMissingMessage(IEnumerable<string> items)
        => "Fill in QTY (FBR) before sending to FBR: the quantity in UOM (FBR), e.g. 36 KG for 3 cartons. "
            + "Without it FBR gets the accounts quantity in the accounts unit. Missing for: " + string.Join(", ", items) + ". "
            + "To fill it in by itself, give the item how many UOM (FBR) are in one of its own unit (Items › the item).";

    /// <summary>
    /// The unit with FBR's own spelling; false (with the unit as typed) for one FBR's list doesn't carry.
    /// </summary>
    public static bool TryCanonical(string? value, out string canonical)
    {
        // Canonical is still Default for blank input, but false says nothing was given.
        if (string.IsNullOrWhiteSpace(value)) { canonical = Default; return false; }

        var trimmed = value.Trim();
        var known = All.FirstOrDefault(u => u.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
        if (known is not null) { canonical = known; return true; }

        canonical = trimmed;
        // The trimmed text is passed back so the caller can show what was typed.
        return false;
    }
}
