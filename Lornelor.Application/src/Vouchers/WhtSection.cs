using System.Text.Json.Serialization;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// One section on the rate card. <see cref="Code"/> is the key a saved section list keeps.
/// </summary>
public sealed record WhtSection
{
    /// <summary>The section's code, such as <c>153(1)(a)</c>.</summary>
    public string Code { get; init; } = string.Empty;
    /// <summary>The section's title.</summary>
    public string Name { get; init; } = string.Empty;
    /// <summary>Filer-rate percentage.</summary>
    public decimal AtlRate { get; init; }

    /// <summary>Non-filer-rate percentage.</summary>
    public decimal NonAtlRate { get; init; }

    /// <summary>
    /// What the pickers show — the code plus its title, or the code alone when there is no title.
    /// </summary>
    [JsonIgnore]
    public string Display => string.IsNullOrWhiteSpace(Name) ? Code : Code + " · " + Name;

    /// <summary>The two rates — filer first, the way "ATL/Non-ATL" is read.</summary>
    [JsonIgnore]
    public string RatesText => $"Filer {AtlRate:0.##}% · Non-filer {NonAtlRate:0.##}%";

    /// <summary>
    /// The code out of a saved <see cref="Display"/> text — everything before the first
    /// separator; a row without one is returned trimmed.
    /// </summary>
    public static string CodeOf(string saved) => saved.Split(" · ", StringSplitOptions.None)[0].Trim();
}
