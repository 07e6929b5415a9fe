using System.Text.Json;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Prices by product id, together with the sales schemes that may apply to a line.
/// </summary>
public sealed record SalesTermsDto(
    IReadOnlyDictionary<Guid, decimal> Prices,
    IReadOnlyList<SalesSchemeDto> Schemes)
{
    /// <summary>
    /// The single scheme that gives a line the largest saving per unit, with its label.
    /// Schemes are not stacked. A scheme matches when it names the product, or when it
    /// names no product and its item group is empty or equals the line's group.
    /// </summary>
    public (decimal Savings, string? Label) SchemeFor(Guid productId, string? itemGroup, decimal quantity, decimal price)
    {
        // A non-positive quantity or price gets no scheme; this also keeps the buy-and-get-free
        // division below from dividing by zero.
        if (quantity <= 0 || price <= 0)
            return (0m, null);

        (decimal Savings, string? Label) best = (0m, null);
        // Item groups compare exactly and case-sensitively; a scheme with neither product nor
        // group matches every line.
        foreach (var s in Schemes.Where(s =>
                     (s.ProductId == productId || (s.ProductId == null && (s.ItemGroup == null || s.ItemGroup == itemGroup)))
                     && quantity >= s.MinQuantity))
        {
            // Savings are per unit and an amount off is capped at the price. Example: 12.5% off
            // 9.99 gives 1.2488; buy 2 get 1 on 7 units at 9.00 makes two full sets, so 18.00 over
            // 7 units gives 2.5714.
            var saving = s.Kind switch
            {
                SchemeKind.Percent => Math.Round(price * s.Value / 100m, 4),
                SchemeKind.AmountOff => Math.Min(price, s.Value),
                // Each full set of bought plus free units gives its free units away;
                // the saving is spread over every unit on the line.
                _ => s.BuyQuantity > 0 && s.FreeQuantity > 0
                    ? Math.Round(Math.Floor(quantity / (s.BuyQuantity + s.FreeQuantity)) * s.FreeQuantity * price / quantity, 4)
                    : 0m
            };
            // Strict comparison keeps the earliest of equally good schemes, and a scheme saving
            // nothing never sets a label.
            if (saving > best.Savings)
                best = (saving, s.Name + ": " + s.Offer);
        }
        return best;
    }
}

/// <summary>
/// A sales scheme, with its offer and its scope also given in words.
/// </summary>
public sealed record SalesSchemeDto(
    Guid Id,
    string Name,
    bool IsActive,
    DateTime? ValidFrom,
    DateTime? ValidTo,
    Guid? ProductId,
    string? ProductName,
    string? ItemGroup,
    SchemeKind Kind,
    decimal Value,
    decimal BuyQuantity,
    decimal FreeQuantity,
    decimal MinQuantity,
    IReadOnlyList<Guid> CustomerIds,
    IReadOnlyList<string>? ShopTypes = null)
{
    /// <summary>What the scheme gives, in words a menu screen can show without<br/> knowing the kinds.</summary>
    public string Offer => Kind switch
    {
        SchemeKind.Percent => $"{Value:0.##}% off",
        SchemeKind.AmountOff => $"{Value:N2} off each",
        _ => $"Buy {BuyQuantity:0.##} get {FreeQuantity:0.##} free"
    };

    /// <summary>What the scheme applies to, in one line.</summary>
    public string AppliesTo => ProductName ?? (ItemGroup != null ? "Group: " + ItemGroup : "All items");
}

/// <summary>
/// Reads and writes the JSON columns of price lists and sales schemes and maps
/// both to their DTOs.
/// </summary>
internal static class SalesTermsStore
{
    /// <summary>
    /// The JSON literal null reads as the empty list.
    /// </summary>
    public static List<Guid> Ids(string json) =>
        JsonSerializer.Deserialize<List<Guid>>(json) ?? [];

    // A null or blank column reads as the empty list.
    public static List<string> Types(string json) =>
        JsonSerializer.Deserialize<List<string>>(string.IsNullOrWhiteSpace(json) ? "[]" : json) ?? [];

    // Trims, drops blanks and case-insensitive duplicates; null serialises as the empty list.
    public static string TypesJson(IReadOnlyList<string> types) =>
        JsonSerializer.Serialize((types ?? [])
            .Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList());

    public static List<PriceListItem> Items(string json) =>
        JsonSerializer.Deserialize<List<PriceListItem>>(json) ?? [];

    public static PriceListDto ToDto(PriceList p) => new(p.Id, p.Name, p.IsActive, p.ValidFrom, p.ValidTo,
        Items(p.ItemsJson), Ids(p.CustomerIdsJson), Types(p.ShopTypesJson));

    public static SalesSchemeDto ToDto(SalesScheme s, string? productName) => new(s.Id, s.Name, s.IsActive,
        s.ValidFrom, s.ValidTo, s.ProductId, productName, s.ItemGroup, s.Kind, s.Value, s.BuyQuantity, s.FreeQuantity,
        s.MinQuantity, Ids(s.CustomerIdsJson), Types(s.ShopTypesJson));

    /// <summary>
    /// Both bounds are inclusive and compare full date-times, so a ValidTo at midnight excludes the
    /// rest of that day.
    /// </summary>
    public static bool InDates(DateTime? from, DateTime? to, DateTime date) =>
        (!from.HasValue || date >= from.Value) && (!to.HasValue || date <= to.Value);
}
