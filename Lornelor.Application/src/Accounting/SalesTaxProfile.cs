namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// How a company sits under the Sales Tax regime: its category, the categories excluded
/// from Group 8B input tax, and the percentage cap on that input tax
/// (95 for a SuperStore, 90 otherwise, unless overridden).
/// </summary>
public sealed record SalesTaxProfile
{
    /// <summary>Statutory categories as (code, label) pairs.</summary>
    public static IReadOnlyList<(string Code, string Label)> Categories { get; } =
    [
        ("Manufacturer", "Manufacturer"),
        ("Retailer", "Retailer"),
        ("SuperStore", "Super store / chain (Tier-1 retailer)"),
        ("Wholesaler", "Wholesaler"),
        ("Distributor", "Distributor"),
        ("CommercialImporter", "Commercial importer"),
        ("ServiceProvider", "Service provider"),
        ("Exporter", "Exporter"),
        ("Other", "Other"),
    ];

    /// <summary>Categories excluded from Group 8B input tax when no list is set.</summary>
    public static IReadOnlyList<string> DefaultExcluded { get; } =
        ["CommercialImporter", "Distributor"];

    /// <summary>Category. Defaults to <b>Other</b>.</summary>
    public string Category { get; init; } = "Other";

    /// <summary>
    /// Category codes excluded from Group 8B input tax.
    /// <b>Null falls back to <see cref="DefaultExcluded"/></b>; an explicit empty
    /// list excludes no category.
    /// </summary>
    public List<string>? ExcludedFrom8B { get; init; }

    /// <summary>
    /// Percentage cap on Group 8B input tax. <b>Null ⇒ the default</b> from
    /// <see cref="DefaultPercent"/>.
    /// </summary>
    public decimal? MaxInputPercent { get; init; }

    /// <summary>The Group 8B ceiling for a category, absent an override.</summary>
    public static decimal DefaultPercent(string category) =>
        category == "SuperStore" ? 95m : 90m;

    /// <summary>The Group 8B cap for this profile, clamped to 0–100.</summary>
    public decimal EffectivePercent =>
        Math.Clamp(MaxInputPercent ?? DefaultPercent(Category), 0m, 100m);

    /// <summary>Whether Group 8B input tax is claimable at all for this profile.</summary>
    public bool Applies =>
        !(ExcludedFrom8B ?? [.. DefaultExcluded])
            .Contains(Category, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// FirstOrDefault over value tuples yields (null, null) when no code matches, so Label is null
    /// and the raw Category is shown; "Bakery" displays as "Bakery". The match here is exact and
    /// case-sensitive, unlike the case-insensitive check in Applies, so "superstore" is shown as
    /// typed.
    /// </summary>
    public string CategoryTitle =>
        Categories.FirstOrDefault(c => c.Code == Category).Label ?? Category;
}
