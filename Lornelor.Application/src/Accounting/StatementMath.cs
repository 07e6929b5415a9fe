/*
 * Parses the small text formats used by statement lines: signed sum formulas and comma-separated
 * lists of account codes.
 */
namespace Lornelor.Application.Features.Accounting;

/// <summary>Parts of a line's formula, signed: "201+202-209" means 201 and 202 added, 209 taken away.</summary>
public static class StatementMath
{
    public static IEnumerable<(string Key, int Sign)> Parts(string formula)
    {
        if (string.IsNullOrWhiteSpace(formula)) yield break;

        var sign = 1;
        var key = new System.Text.StringBuilder();
        // The added "+" sends the last key through the same branch as the others, so "201-209"
        // yields (201, 1) and then (209, -1).
        var f = formula + "+";
        foreach (var c in f)
        {
            if (c is '+' or '-')
            {
                var k = key.ToString().Trim();
                // Empty keys, as from "+-" or a leading sign, are skipped. A leading "-" still
                // sets the sign for the key that follows it.
                if (k.Length > 0) yield return (k, sign);
                key.Clear();
                sign = c == '+' ? 1 : -1;
            }
            else
            {
                key.Append(c);
            }
        }
    }

    /// <summary>
    /// Null gives no codes, and " 1, ,2" gives "1" and "2".
    /// </summary>
    public static IEnumerable<string> Codes(string? codes) =>
        (codes ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
