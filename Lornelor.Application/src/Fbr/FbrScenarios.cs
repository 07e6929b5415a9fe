namespace Lornelor.Application.Features.Fbr;

/// <summary>One FBR "Annexure-C" scenario: its number, what it covers, and the Sale Type it uses.</summary>
public sealed record FbrScenarioOption(string ScenarioId, string Title, string SaleType)
{
    /// <summary>The line as shown on the chooser, e.g. "SN010 — Telecom services rendered or provided".</summary>
    public string Display => $"{ScenarioId} — {Title}";
}

/// <summary>
/// The FBR POSID "Annexure-C" scenarios. A sale's Sale Type is defined by the buyer and the
/// goods under Pakistan's tax law — Lornelor only picks the scenario that matches that combination.
/// </summary>
public static class FbrScenarios
{
    /// <summary>An evenly rounded rate read neatly ("18%"); anything else keeps its precision ("12.5%").</summary>
    public static string FormatRate(decimal percent) =>
        percent % 1m == 0 ? $"{percent:0}%" : $"{percent:0.##}%";

    /// <summary>Scenarios written for a retailer selling direct to the end consumer. All the others are B2B.</summary>
    public static bool IsRetailer(string? scenarioId) =>
        scenarioId?.Trim().ToUpperInvariant() is "SN026" or "SN027" or "SN028";

    /// <summary>
    /// When the current scenario is a retailer one, steer a chosen scenario onto the retailer
    /// scenario that carries the same Sale Type; otherwise keep the original.
    /// </summary>
    public static FbrScenarioOption ForSaleType(FbrScenarioOption choice, string? currentScenarioId)
    {
        // A choice is steered only when the current scenario is already a retailer one. A B2B
        // current scenario keeps the choice exactly as picked.
        if (IsRetailer(currentScenarioId))
        {
            // SN026 to SN028 each carry a different Sale Type, so at most one matches. The
            // comparison is exact and case-sensitive. A Sale Type with no retailer twin, such as
            // Services, falls through to the original choice.
            var retailer = All.FirstOrDefault(s =>
                IsRetailer(s.ScenarioId) && s.SaleType == choice.SaleType);

            if (retailer is not null)
                return retailer;
        }

        return choice;
    }

    /// <summary>Resolve a stored scenario id to its Sale Type. Unknown ids fall back to the default sale type.</summary>
    public static string SaleTypeOf(string? scenarioId) =>
        (Find(scenarioId ?? string.Empty) ?? All[0]).SaleType;

    /// <summary>
    /// The single scenario one invoice reports, from whatever its lines carry: the first line
    /// with a scenario decides, and a buyer who looks unregistered turns SN001 into SN002.
    /// </summary>
    public static string ForInvoice(
        IEnumerable<string?> lineScenarioIds,
        string? buyerRegistrationType,
        string? buyerNtnCnic)
    {
        // Null, blank or unknown ids are skipped. With no lines, or none that resolve, the first
        // entry of All (SN001) leads.
        var lead = lineScenarioIds
            .Select(Resolve)
            .FirstOrDefault(s => s is not null) ?? All[0];

        // Only the SN001/SN002 pair is rechecked against the buyer, so a lead SN002 becomes SN001
        // when the buyer looks registered. A retailer scenario stays as it is even for an
        // unregistered buyer.
        return lead.ScenarioId switch
        {
            "SN001" or "SN002" => FbrBuyerRules.LooksUnregistered(buyerRegistrationType, buyerNtnCnic)
                ? "SN002" : "SN001",
            _ => lead.ScenarioId
        };
    }

    /// <summary>
    /// The scenario to report once the buyer registration is known at posting time. Only the
    /// registered/unregistered pair is two scenarios; any other type keeps what was chosen.
    /// </summary>
    public static string? ForBuyer(string? scenarioId, bool? buyerUnregistered) =>
        buyerUnregistered is null ? scenarioId : scenarioId switch
        {
            "SN001" or "SN002" => buyerUnregistered.Value ? "SN002" : "SN001",
            _ => scenarioId
        };

    /// <summary>Collapse the Sale Types of a document's lines to a distinct, ordered list.</summary>
    public static IReadOnlyList<string> SaleTypesOf(IEnumerable<string?> lineScenarioIds) =>
        lineScenarioIds.Select(SaleTypeOf).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Find a scenario by its number, e.g. "SN026". Case-insensitive.</summary>
    public static FbrScenarioOption? Find(string scenarioId) =>
        All.FirstOrDefault(s => string.Equals(s.ScenarioId, scenarioId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Resolve whatever an invoice header holds — "SN026 — Sale to End Consumer by retailers",
    /// a bare number, or just the Sale Type — back to the scenario. Null when it is not ours.
    /// </summary>
    public static FbrScenarioOption? Resolve(string? value)
    {
        // Blank input gives null here, whereas SaleTypeOf falls back to SN001 instead.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var trimmed = value.Trim();

        // The exact id is tried first, so a bare "SN026" never reaches the dash split.
        if (Find(trimmed) is { } byId)
            return byId;

        // "SN026 — Sale to End Consumer…" or "SN026 - …": the number before the dash.
        var dash = trimmed.IndexOfAny(new[] { '—', '-' });
        // The split is at the first hyphen or em dash, and it needs text before the dash. "SN026 -
        // Sale…" gives "SN026". A leading dash skips this step.
        if (dash > 0 && Find(trimmed[..dash].Trim()) is { } byPrefix)
            return byPrefix;

        // SN001, SN002 and SN026 share one Sale Type, and matching stops at the first hit in All's
        // order. So a bare Sale Type of "Goods at Standard Rate (default)" always resolves to
        // SN001.
        return All.FirstOrDefault(s =>
            s.Display.Equals(trimmed, StringComparison.OrdinalIgnoreCase)
            || s.Title.Equals(trimmed, StringComparison.OrdinalIgnoreCase)
            || s.SaleType.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Every scenario we offer, in FBR's own order. SN002 is the unregistered-buyer twin of SN001.</summary>
    public static IReadOnlyList<FbrScenarioOption> All { get; } =
    [
        new("SN001", "Goods at standard rate to registered buyers",      "Goods at Standard Rate (default)"),
        new("SN002", "Goods at standard rate to unregistered buyers",   "Goods at Standard Rate (default)"),
        new("SN003", "Sale of Steel (Melted and Re-Rolled)",             "Steel Melting and re-rolling"),
        new("SN004", "Sale by Ship Breakers",                            "Ship breaking"),
        new("SN005", "Reduced rate sale",                                "Goods at Reduced Rate"),
        new("SN006", "Exempt goods sale",                                "Exempt Goods"),
        new("SN007", "Zero rated sale",                                  "Goods at zero-rate"),
        new("SN008", "Sale of 3rd schedule goods",                       "3rd Schedule Goods"),
        new("SN009", "Cotton Spinners purchase from Cotton Ginners (Textile Sector)", "Cotton Ginners"),
        new("SN010", "Telecom services rendered or provided",            "Telecommunication services"),
        new("SN011", "Toll Manufacturing sale by Steel sector",          "Toll Manufacturing"),
        new("SN012", "Sale of Petroleum products",                       "Petroleum Products"),
        new("SN013", "Electricity Supply to Retailers",                  "Electricity Supply to Retailers"),
        new("SN014", "Sale of Gas to CNG stations",                      "Gas to CNG stations"),
        new("SN015", "Sale of mobile phones",                            "Mobile Phones"),
        new("SN016", "Processing / Conversion of Goods",                 "Processing/Conversion of Goods"),
        new("SN017", "Sale of Goods where FED is charged in ST mode",    "Goods (FED in ST Mode)"),
        new("SN018", "Services rendered or provided where FED is charged in ST mode", "Services (FED in ST Mode)"),
        new("SN019", "Services rendered or provided",                    "Services"),
        new("SN020", "Sale of Electric Vehicles",                        "Electric Vehicle"),
        new("SN021", "Sale of Cement /Concrete Block",                   "Cement /Concrete Block"),
        new("SN022", "Sale of Potassium Chlorate",                       "Potassium Chlorate"),
        new("SN023", "Sale of CNG",                                      "CNG Sales"),
        new("SN024", "Goods sold that are listed in SRO 297(1)/2023",     "Goods as per SRO.297(|)/2023"),
        new("SN025", "Drugs sold at fixed ST rate under serial 81 of Eighth Schedule Table 1", "Non-Adjustable Supplies"),
        new("SN026", "Sale to End Consumer by retailers",                "Goods at Standard Rate (default)"),
        new("SN027", "Sale to End Consumer by retailers — 3rd Schedule", "3rd Schedule Goods"),
        new("SN028", "Sale to End Consumer by retailers — Reduced Rate", "Goods at Reduced Rate")
    ];

    /// <summary>The scenarios a person picks when they choose a sale type — everything but the
    /// retailer scenarios, which already mean E2C, and SN002, which is just SN001 plus how the
    /// buyer is registered.</summary>
    public static IReadOnlyList<FbrScenarioOption> SaleTypeChoices { get; } =
        All.Where(s => !IsRetailer(s.ScenarioId) && s.ScenarioId != "SN002").ToList();
}
