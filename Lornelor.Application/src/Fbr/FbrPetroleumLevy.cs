namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// How PLFeedPK (the petroleum-product levy) is worked out — a single company-wide setting.
/// </summary>
public static class FbrPetroleumLevy
{
    /// <summary>The setting used when nothing is stored.</summary>
    public const string Default = "Direct Sale";

    /// <summary>Every value the setting can hold.</summary>
    public static readonly IReadOnlyList<string> Choices =
    [
        Default,
        "Value",
        "Quantity"
    ];

    /// <summary>The stored value, or the default when nothing — or something unrecognised — was stored.</summary>
    public static string Normalize(string? value) =>
        Choices.FirstOrDefault(c => string.Equals(c, value?.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? Default;
}
