
namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Income-tax Act Section 236G/236H advance-tax calculations. The rate is
/// resolved from the section, the buyer's filer/non-filer status and the
/// configured rates.
/// </summary>
public static class AdvanceTax
{
    /// <summary>The effective rate, always resolved against the rates to apply.</summary>
    public static decimal PercentFor(AdvanceTaxKind kind, bool buyerOnAtl) =>
        PercentFor(kind, buyerOnAtl, AdvanceTaxRates.Standard);

    public static decimal PercentFor(AdvanceTaxKind kind, bool buyerOnAtl, AdvanceTaxRates rates)
    {
        // A null rates record falls back to the standard rates, so callers may pass null.
        rates ??= AdvanceTaxRates.Standard;
        // RateFromAtl is not consulted here; buyerOnAtl always picks filer or non-filer. None, or
        // any undefined enum value, yields 0. With the standard rates, 236G for a buyer not on the
        // list gives 2.
        return kind switch
        {
            AdvanceTaxKind.Section236G => buyerOnAtl ? rates.G236Filer : rates.G236NonFiler,
            AdvanceTaxKind.Section236H => buyerOnAtl ? rates.H236Filer : rates.H236NonFiler,
            _ => 0m
        };
    }

    /// <summary>
    /// What the screen should pre-fill for a freshly picked customer — the only
    /// place the customer's ATL status is allowed to choose a rate. Zero when the
    /// operator switched ATL lookup off.
    /// </summary>
    public static decimal SuggestedPercent(AdvanceTaxKind kind, bool buyerOnAtl, AdvanceTaxRates rates) =>
        (rates ?? AdvanceTaxRates.Standard).RateFromAtl ? PercentFor(kind, buyerOnAtl, rates) : 0;

    /// <summary>Short code persisted on the invoice (matches the report filter).</summary>
    public static string? ToCode(AdvanceTaxKind kind) => kind switch
    {
        AdvanceTaxKind.Section236G => "236G",
        AdvanceTaxKind.Section236H => "236H",
        _ => null
    };

    /// <summary>Reads a persisted code back, case-insensitively. Unknown/blank ⇒ None.</summary>
    public static AdvanceTaxKind FromCode(string? code) => code?.Trim().ToUpperInvariant() switch
    {
        "236G" => AdvanceTaxKind.Section236G,
        "236H" => AdvanceTaxKind.Section236H,
        _ => AdvanceTaxKind.None
    };

    /// <summary>
    /// Reads a saved invoice. Invoices saved before the section code existed carry
    /// only a percent, so it is matched back to the standard ladder: the 236H
    /// percents map to 236H, any other positive percent is filed under 236G.
    /// </summary>
    public static AdvanceTaxKind FromSavedInvoice(string? code, decimal savedPercent)
    {
        // The code is trimmed and upper-cased first, so " 236h " reads as 236H.
        var kind = FromCode(code);
        // A recognised code always wins over the percent. With no code, a zero or negative percent
        // stays None, so an untaxed invoice is never given a section.
        if (kind != AdvanceTaxKind.None || savedPercent <= 0) return kind;
        // Legacy percents are matched against the fixed standard 236H values, not the configured
        // rates, so a legacy invoice taxed at a customised 236H rate is read back as 236G. Decimal
        // equality ignores scale, so a stored 2.50 still matches 2.5.
        if (savedPercent == 0.5m || savedPercent == 2.5m) return AdvanceTaxKind.Section236H;
        // Every other positive percent lands here, including 0.1, 2 and any custom rate. For
        // example, a saved 2% with no code becomes 236G.
        return AdvanceTaxKind.Section236G;
    }

    /// <summary>Section as printed on the note ("236(H)", otherwise 236(G)).</summary>
    public static string PrintedSection(string? code) =>
        FromCode(code) == AdvanceTaxKind.Section236H ? "236(H)" : "236(G)";
}

/// <summary>
/// The advance-tax percentages, as the operator has them configured for their own
/// business — they change with the annual Finance Act, so they are a setting, not
/// a constant. A fresh record carries the SAME values <see cref="Standard"/> has,
/// which is what a fresh install starts from.
/// </summary>
public sealed record AdvanceTaxRates
{
    /// <summary>
    /// Whether the buyer's ATL status picks filer vs non-filer. ON by default.
    /// </summary>
    public bool RateFromAtl { get; init; } = true;

    /// <summary>Section 236G, buyer on the Active Taxpayers' List.</summary>
    public decimal G236Filer { get; init; } = 0.1m;
    /// <summary>Section 236G, buyer NOT on the Active Taxpayers' List.</summary>
    public decimal G236NonFiler { get; init; } = 2m;
    /// <summary>Section 236H, buyer on the Active Taxpayers' List.</summary>
    public decimal H236Filer { get; init; } = 0.5m;
    /// <summary>Section 236H, buyer NOT on the Active Taxpayers' List.</summary>
    public decimal H236NonFiler { get; init; } = 2.5m;

    /// <summary>The standard rates a fresh install starts from.</summary>
    public static AdvanceTaxRates Standard { get; } = new AdvanceTaxRates();

    /// <summary>"236G: filer 0.1% · non-filer 2%" — what the settings screen shows next to each section.</summary>
    public string Describe(AdvanceTaxKind kind) => kind switch
    {
        AdvanceTaxKind.Section236G => $"236G: filer {G236Filer:0.##}% · non-filer {G236NonFiler:0.##}%",
        AdvanceTaxKind.Section236H => $"236H: filer {H236Filer:0.##}% · non-filer {H236NonFiler:0.##}%",
        _ => string.Empty
    };
}

/// <summary>One credit sale that was actually taxed.</summary>
public sealed record AdvanceTaxInvoiceLine(Guid InvoiceId, DateTime Date, string Number, decimal Gross, decimal Tax, decimal Percent);

/// <summary>One month's withholding inside an annual certificate.</summary>
public sealed record AdvanceTaxMonth(DateTime Month, decimal Tax);

/// <summary>
/// One customer's annual advance-tax certificate.
/// </summary>
public sealed record AdvanceTaxCertificate(
    Guid CustomerId,
    string? CustomerCode,
    string? CustomerName,
    string? Address,
    string? Ntn,
    string? Cnic,
    string Section,
    DateTime From,
    DateTime To,
    decimal Tax,
    decimal Gross,
    IReadOnlyList<AdvanceTaxInvoiceLine> Invoices,
    IReadOnlyList<AdvanceTaxMonth> Months)
{
    /// <summary>The nature-of-business wording for the two sections.</summary>
    public string Nature => Section == "236H" ? "Sale to retailers" : "Sale to distributors, dealers and wholesalers";

    /// <summary>Section as printed on the note ("236(H)", otherwise 236(G)).</summary>
    public string PrintedSection => AdvanceTax.PrintedSection(Section);
}
