namespace Lornelor.Application.Features.Pos;

/// <summary>
/// The till's own settings, kept in the company's options (CompanyOptions.Till): weighed-item
/// (scale) barcodes and the quick-items strip.
/// </summary>
public sealed record PosOptions
{
    /// <summary>Whether a 13-digit scan may be a scale label carrying a weight or a price.</summary>
    public bool ScaleBarcodes { get; init; }

    /// <summary>The digits a scale label starts with; "2" is the in-store range.</summary>
    public string? ScalePrefix { get; init; } = "2";

    /// <summary>How many digits after the prefix name the item (3 to 7).</summary>
    public int ScaleItemDigits { get; init; } = 5;

    /// <summary>True when the label's value is the price; false when it is the weight in grams.</summary>
    public bool ScaleValueIsPrice { get; init; }

    /// <summary>Whether the till shows the most-sold items as one-tap buttons.</summary>
    public bool QuickItems { get; init; } = true;

    /// <summary>How many quick items the till shows (4 to 24).</summary>
    public int QuickItemCount { get; init; } = 12;
}
