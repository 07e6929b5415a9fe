namespace Lornelor.Application.Common.Updates;

/// <summary>
/// Release notes travel as one string. Splitting it once, here, means every
/// place that shows them says the same things.
/// </summary>
public static class ReleaseNotesParser
{
    private static readonly char[] Separators = ['\n', ';', '|'];
    private static readonly char[] Markers = ['-', '*', '•', '–', '—', '·'];

    /// <summary>
    /// Notes arrive as whatever the package author typed: semicolons, pipes or
    /// newlines, each item dash-prefixed or not. One readable point per entry.
    /// </summary>
    public static IReadOnlyList<string> Split(string? notes)
    {
        // Null, empty or whitespace-only notes give an empty list, never null.
        if (string.IsNullOrWhiteSpace(notes))
            return [];

        // CRLF and lone CR become LF first, so '\n' alone splits lines from any platform.
        var text = notes.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        // The heading is dropped case-insensitively, and only when the trimmed text starts with
        // it.
        if (text.StartsWith("what's new:", StringComparison.OrdinalIgnoreCase))
            text = text["what's new:".Length..];

        var points = new List<string>();
        // Any separator splits, so a semicolon or pipe inside a sentence also starts a new point.
        foreach (var raw in text.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            // The inner Trim removes spaces after the marker: " - fixed print" becomes "fixed
            // print". Entries that are only markers end up empty and are dropped.
            var point = raw.Trim().TrimStart(Markers).Trim();
            if (point.Length > 0)
            {
                // Only the first character is upper-cased; the rest keeps its case. "what's new: -
                // fixed print; * faster sync" gives "Fixed print" and "Faster sync".
                points.Add(char.ToUpperInvariant(point[0]) + point[1..]);
            }
        }

        return points;
    }
}
