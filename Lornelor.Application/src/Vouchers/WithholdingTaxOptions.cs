namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// What the administrator switched on for withholding tax, with the section and exemption-reason
/// lists in force.
/// </summary>
public sealed record WithholdingTaxOptions
{
    /// <summary>Whether payments ask about withholding tax.</summary>
    public bool AskOnPayments { get; init; } = true;

    /// <summary>Whether a section has to be chosen.</summary>
    public bool SectionRequired { get; init; }

    /// <summary>Whether a reason has to be given.</summary>
    public bool ReasonRequired { get; init; } = true;

    /// <summary>
    /// The saved section list — <see cref="SectionsOrDefault"/> falls back to
    /// <see cref="WhtRateCard.Current"/> while none is saved.
    /// </summary>
    public List<WhtSection>? Sections { get; init; }

    /// <summary>The reason list the exemption box is drawn from.</summary>
    public List<string>? ExemptionReasons { get; init; }

    /// <summary>Whether sales-tax withholding is asked on payments.</summary>
    public bool SalesTaxOnPayments { get; init; }

    /// <summary>The sales-tax withholding agent's name.</summary>
    public string? SalesTaxAgent { get; init; } = "Company";

    /// <summary>Whether the sales-tax registration applies.</summary>
    public bool SalesTaxRegistered { get; init; } = true;

    /// <summary>The rate for a vendor who is not sales-tax-registered, as a percentage.</summary>
    public decimal SalesTaxNonActivePercent { get; init; } = 5m;

    /// <summary>The part of the sales tax that is withheld, as a percentage. 20 = 20%.</summary>
    public decimal SalesTaxActiveFraction { get; init; } = 20m;

    /// <summary>The sections of the rate card in force.</summary>
    public static IReadOnlyList<WhtSection> DefaultSections => WhtRateCard.Current.Sections;

    /// <summary>
    /// The three-section starter list — a saved list equal to it is treated as never chosen.
    /// </summary>
    private static bool IsOldStarterList(IReadOnlyList<WhtSection> s) =>
        s.Count == 3
        && s[0] is { Code: "153(1)(a)", Name: "Sale of goods", AtlRate: 5m }
        && s[1] is { Code: "153(1)(b)", Name: "Services", AtlRate: 6m }
        && s[2] is { Code: "153(1)(c)", Name: "Contracts", AtlRate: 7m };

    /// <summary>
    /// The section list in force — the saved one, or the defaults while none is saved. The
    /// three-section starter list is replaced by the defaults too.
    /// </summary>
    public IReadOnlyList<WhtSection> SectionsOrDefault =>
        Sections is { Count: > 0 } saved && !IsOldStarterList(saved) ? saved : DefaultSections;

    /// <summary>The reason list in force — the saved one, or the defaults while none is saved.</summary>
    public IReadOnlyList<string> ReasonsOrDefault =>
        ExemptionReasons is { Count: > 0 } saved ? saved : DefaultReasons;

    /// <summary>The default reasons.</summary>
    public static IReadOnlyList<string> DefaultReasons { get; } =
        ["Exemption holder", "Commercial importer", "N/A"];
}
