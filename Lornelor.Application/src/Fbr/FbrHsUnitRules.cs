using System.Text.Json;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// The rules for an item's FBR unit that can be applied without asking FBR:
/// how a code is spelled, whether a unit is one FBR takes for it, and which
/// unit an item sends.
/// </summary>
public static class FbrHsUnitRules
{
    /// <summary>
    /// FBR's own spelling for a code: four digits, a dot, four digits — or null
    /// when the code doesn't have eight digits.
    /// </summary>
    public static string? Normalize(string? hsCode)
    {
        // "8471.3010", "84713010" and "8471 30 10" all give "8471.3010". Nine or ten digits give
        // null, not a trimmed code.
        var digits = new string((hsCode ?? "").Where(char.IsDigit).ToArray());
        return digits.Length == 8 ? digits[..4] + "." + digits[4..] : null;
    }

    /// <summary>
    /// Would FBR take <paramref name="unit"/> for a code that takes
    /// <paramref name="units"/>? A code with no fixed unit refuses nothing.
    /// </summary>
    public static bool Accepts(IReadOnlyList<string>? units, string? unit) =>
        units is not { Count: > 0 } || units.Any(u => Same(u, unit));

    /// <summary>
    /// Case and spacing are ignored, so " kg " matches "KG". Null and blank compare equal.
    /// </summary>
    public static bool Same(string? a, string? b) =>
        string.Equals(Squash(a), Squash(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splitting on spaces and joining with one trims the ends and collapses runs of spaces.
    /// </summary>
    private static string Squash(string? s) =>
        string.Join(' ', (s ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>A code's units, as the register words them, for the messages.</summary>
    public static string Say(IReadOnlyList<string> units) => units.Count switch
    {
        0 => "any unit (FBR fixes none for it)",
        1 => units[0],
        _ => string.Join(" or ", units),
    };

    /// <summary>
    /// The unit an item sends to FBR: its second unit when the second quantity
    /// is on and one was entered, otherwise its unit of measure.
    /// <paramref name="qty2On"/> is the company's setting.
    /// </summary>
    public static string FbrUnitOf(string? unitOfMeasure, string? secondUnit, bool qty2On = true) =>
        qty2On && !string.IsNullOrWhiteSpace(secondUnit) ? secondUnit.Trim() : FbrUnitsOfMeasure.Normalize(unitOfMeasure);

    /// <summary>
    /// Hands a code's one unit to the item: as its second unit when the second
    /// quantity is on, as its FBR unit of measure when it's off.
    /// </summary>
    public static void Give(Product item, string unit, bool qty2On, string user)
    {
        if (qty2On)
            item.SetItemDetails(item.IsService, unit, 0, user, item.ItemGroup);
        else
            item.UpdateFbrDetails(null, null, unit, null, user);
    }

    /// <summary>
    /// The units on a built FBR invoice that disagree with what FBR is known to
    /// take for their HS code. With no answer on hand for a code, no opinion
    /// on it either way.
    /// </summary>
    public static IReadOnlyList<string> Problems(string? fbrInvoiceJson, IFbrHsUnits? units)
    {
        // With no lookup service or no invoice, nothing is reported.
        if (units is null || string.IsNullOrWhiteSpace(fbrInvoiceJson)) return Array.Empty<string>();
        try
        {
            using var doc = JsonDocument.Parse(fbrInvoiceJson);
            if (!doc.RootElement.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return Array.Empty<string>();
            var found = new List<string>();
            foreach (var row in arr.EnumerateArray())
            {
                var hs = Normalize(row.TryGetProperty("hsCode", out var h) ? h.GetString() : null);
                var uom = row.TryGetProperty("uoM", out var u) ? u.GetString() : null;
                // A row without an eight-digit code can't be looked up, so it is passed over.
                if (hs is null) continue;
                var known = units.Known(hs);
                // Null means no answer is on hand. An empty list means FBR fixes no unit, which
                // Accepts always passes.
                if (known is { } && !Accepts(known, uom))
                {
                    var name = row.TryGetProperty("productDescription", out var d) ? d.GetString() : null;
                    found.Add($"{(string.IsNullOrWhiteSpace(name) ? hs : name + " (HS " + hs + ")")} is in {uom}, but FBR takes {Say(known)} for this HS code.");
                }
            }
            // The same item on several lines gives the same message, so it is reported once.
            return found.Distinct().ToList();
        }
        catch (JsonException) { return Array.Empty<string>(); }
    }
}
