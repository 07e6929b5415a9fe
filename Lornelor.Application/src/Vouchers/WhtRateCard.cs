using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lornelor.Application.Features.Payroll;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// The withholding-tax rate card: the sections with their filer and non-filer rates, and the
/// salary slabs. The built-in card is embedded as <c>wht-rate-card.json</c>; a newer card is put
/// in force with <see cref="Use"/>.
/// </summary>
public sealed record WhtRateCard
{
    /// <summary>The card's title; a card without one is refused.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>The date the card takes effect; a card without one is refused.</summary>
    public DateTime EffectiveFrom { get; init; }

    /// <summary>
    /// Bumped for a correction on the same date — <see cref="IsNewerThan"/> compares the date
    /// first, then this, so a same-day correction is never skipped.
    /// </summary>
    public int Revision { get; init; } = 1;

    /// <summary>A free-form note carried with the card.</summary>
    public string? Note { get; init; }

    /// <summary>The withholding sections, each with a filer and a non-filer rate.</summary>
    public List<WhtSection> Sections { get; init; } = [];

    /// <summary>The salary slabs, when the card carries them.</summary>
    public List<SalarySlab>? SalarySlabs { get; init; }

    /// <summary>
    /// This has to stay above BuiltIn because LoadBuiltIn reads it through TryParse during static
    /// initialization. Property names are matched case-insensitively, so PascalCase keys parse too.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The card embedded in the assembly.</summary>
    public static WhtRateCard BuiltIn { get; } = LoadBuiltIn();

    /// <summary>
    /// BuiltIn is declared above, so it is set before this runs. Static initializers run in text
    /// order, and reversed, _current would start out null.
    /// </summary>
    private static WhtRateCard _current = BuiltIn;

    /// <summary>
    /// Reads a card from its JSON text; returns null and says why when the text is not a usable card.
    /// </summary>
    public static WhtRateCard? TryParse(string json, out string? problem)
    {
        problem = null;
        WhtRateCard? card;
        try
        {
            // Blank text and the JSON literal null both give a null card and the "empty" message,
            // not an exception.
            card = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<WhtRateCard>(json, Json);
        }
        catch (JsonException ex)
        {
            problem = "Not a rate card: " + ex.Message;
            return null;
        }

        if (card is null)
        {
            problem = "The file is empty.";
            return null;
        }

        // Only the first failed check is reported. Rates may be 0 or 100 exactly. Slabs are
        // checked only when present and non-empty.
        if (string.IsNullOrWhiteSpace(card.Title))
            problem = "The card has no title.";
        else if (card.EffectiveFrom == default)
            problem = "The card has no effectiveFrom date.";
        else if (card.Sections is not { Count: > 0 })
            problem = "The card has no sections.";
        else if (card.Sections.FirstOrDefault(s => string.IsNullOrWhiteSpace(s.Code)) is not null)
            problem = "A section has no code.";
        else if (card.Sections.FirstOrDefault(s => s.AtlRate is < 0m or > 100m || s.NonAtlRate is < 0m or > 100m) is { } bad)
            problem = bad.Display + ": rates must be 0 to 100.";
        else if (card.SalarySlabs is { Count: > 0 } slabs
                 && slabs.Any(s => s.From < 0m || s.Fixed < 0m || s.Rate is < 0m or > 100m))
            problem = "A salary slab has a figure below zero or a rate above 100.";

        // A card with any problem is never returned, so callers get either a card or a reason.
        return problem is null ? card : null;
    }

    /// <summary>The card as JSON, in the same shape <see cref="TryParse"/> reads.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Later date wins; on the same date the higher revision wins.</summary>
    public bool IsNewerThan(WhtRateCard other) =>
        EffectiveFrom > other.EffectiveFrom
        || EffectiveFrom == other.EffectiveFrom && Revision > other.Revision;

    /// <summary>Whether the given list has the same sections, titles and rates as this card, in order.</summary>
    public bool SameRatesAs(IReadOnlyList<WhtSection> sections) =>
        sections.Count == Sections.Count
        && sections.Zip(Sections).All(p =>
            p.First.Code.Trim() == p.Second.Code.Trim()
            && (p.First.Name ?? "").Trim() == (p.Second.Name ?? "").Trim()
            && p.First.AtlRate == p.Second.AtlRate
            && p.First.NonAtlRate == p.Second.NonAtlRate);

    /// <summary>The card embedded in the assembly — throws when it is missing or does not parse.</summary>
    private static WhtRateCard LoadBuiltIn()
    {
        using var stream = typeof(WhtRateCard).Assembly.GetManifestResourceStream("Lornelor.Application.Features.Vouchers.wht-rate-card.json")
            ?? throw new InvalidOperationException("The built-in WHT rate card is missing.");
        using var reader = new StreamReader(stream);
        // A bad embedded card throws inside the static initializer. The first use of the type then
        // fails with a TypeInitializationException.
        return TryParse(reader.ReadToEnd(), out var problem)
            ?? throw new InvalidOperationException("The built-in WHT rate card is wrong: " + problem);
    }

    /// <summary>The card in force — the built-in one until <see cref="Use"/> puts a newer one in.</summary>
    public static WhtRateCard Current => Volatile.Read(ref _current);

    /// <summary>
    /// Puts a card in force when it is newer than the one in force; an older or equal card is refused.
    /// </summary>
    public static bool Use(WhtRateCard card)
    {
        // An equal date and revision counts as not newer, so re-importing the card in force
        // returns false.
        if (!card.IsNewerThan(Current)) return false;
        // Volatile.Write pairs with the Volatile.Read in Current, so other threads see the new
        // card reference without a lock.
        Volatile.Write(ref _current, card);
        return true;
    }
}
