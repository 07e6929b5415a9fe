using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Distribution;

/// <summary>
/// Per-company settings for sales & distribution.
/// Stored inside <c>Company.SettingsJson</c> beside identity and catalog options,
/// under its own JSON path; members with defaults missing from older
/// rows come back as that default — no migration.
/// </summary>
public sealed record DistributionOptions
{
    /// <summary>
    /// Shop types offered when adding a shop, stored values —
    /// e.g. Retail, Wholesale, Super store, Pharmacy. Empty = built-in list
    /// (<see cref="DefaultShopTypes"/>) until saved. If a shop
    /// carries a value not in this list, the app shows it as well.
    /// </summary>
    public List<string>? ShopTypes { get; init; }

    /// <summary>
    /// Warehouse goods returned as damaged land in, if no warehouse is chosen at the desk.
    /// <c>null</c> = the desk asks every time.
    /// </summary>
    public Guid? DamagedWarehouseId { get; init; }

    /// <summary>
    /// Fallback whenever ShopTypes is null or empty, so saving an empty or all-blank list brings
    /// this list back instead of leaving nothing to pick. Changing it changes what every unsaved
    /// company sees.
    /// </summary>
    public static IReadOnlyList<string> DefaultShopTypes { get; } = ["Retail", "Wholesale", "Medical store", "General store", "Super store"];

    /// <summary>The shop types a user should pick: saved values, or the built-in list until then.</summary>
    public IReadOnlyList<string> ShopTypesOrDefault => ShopTypes is { Count: > 0 } saved ? saved : DefaultShopTypes;
}
