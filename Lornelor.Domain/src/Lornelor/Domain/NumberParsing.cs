using System.Globalization;

namespace Lornelor.Domain;

/// <summary>Reading numbers out of codes and other text that may not hold one.</summary>
public static class NumberParsing
{
    /// <summary>The whole number <paramref name="text"/> holds, or <paramref name="fallback"/> when it holds none.</summary>
    public static int ParseInt(string? text, int fallback) =>
        int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;
}
