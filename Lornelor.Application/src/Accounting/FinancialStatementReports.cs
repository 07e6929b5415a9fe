using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Shared by the three financial reports for a single-year request.
///
/// A single year must still read as a hierarchy of heads above its accounts,
/// so each level gets its own column, followed by a total column.
/// </summary>
public static class ReportLayout {
    private const int MaxColumns = 4;

    public static ReportTable Stepped(ReportTable table) {
        // Tables with more than one value column pass through unchanged; only a single value
        // column is restepped.
        if (table.Columns.Count != 1) {
            return table;
        }
        if (table.Kind is not (FinancialReportKind.ProfitAndLoss or FinancialReportKind.BalanceSheet or FinancialReportKind.CashFlow)) {
            return table;
        }

        // The count of levels comes from the data rather than the tree.
        var structured = table.Rows.Where(r => r.Style is ReportRowStyle.Account or ReportRowStyle.Group).ToList();
        if (structured.Count == 0) {
            return table;
        }

        var top = structured.Min(r => r.Level);
        // Capped at MaxColumns - 1 so the total column still fits. With levels 1 to 5 and top 1,
        // only three level columns appear.
        var levels = Math.Min(structured.Max(r => r.Level) - top + 1, MaxColumns - 1);
        var totalColumn = levels;

        var rows = table.Rows.Select(r => {
            // The top level lands in the rightmost level column and deeper rows step left. Rows
            // deeper than the cap share column 0. With levels 1 to 3: level 1 goes to column 2 and
            // level 3 to column 0. Every other row style goes to the total column.
            var column = r.Style is ReportRowStyle.Account or ReportRowStyle.Group
                ? levels - 1 - Math.Min(r.Level - top, levels - 1)
                : totalColumn;

            var values = new decimal?[levels + 1];
            // Only the first value is moved; a null first value leaves the row blank.
            if (r.Values.Count > 0 && r.Values[0] is { } value) {
                values[column] = value;
            }

            return r with { Values = values };
        }).ToList();

        var columns = new List<string>();
        for (var i = 0; i < levels; i++) {
            var depth = levels - 1 - i;
            // Column 0 holds the deepest level, so with three levels the headings read Accounts,
            // Sub-heads, Main heads.
            columns.Add(depth > 0 && depth == levels - 1
                ? "Accounts"
                : depth == 0
                    ? "Main heads"
                    : depth == 1
                        ? "Sub-heads"
                        : depth == 2 ? "Groups" : "Sub-groups");
        }
        columns.Add("Total");

        return table with { Columns = columns, Rows = rows };
    }
}

/// <summary>
/// Notes were written for the screen, so they tell the operator where to click.
/// A printed statement cannot receive a click, so those sentences are left out
/// rather than shipped.
/// </summary>
public static partial class ReportNotes {
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(click|double-click|tap|backspace|ctrl\+|compare methods)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex ScreenOnly();

    [System.Text.RegularExpressions.GeneratedRegex(@"(?<=[.!?])\s+")]
    private static partial System.Text.RegularExpressions.Regex Sentences();

    public static string? ForPaper(string? note) {
        if (string.IsNullOrWhiteSpace(note)) {
            return null;
        }

        // Splits after ., ! or ? followed by whitespace, so a sentence with any screen-only word
        // is dropped whole.
        var kept = Sentences()
            .Split(note.Trim())
            .Where(s => s.Length > 0 && !ScreenOnly().IsMatch(s));

        var text = string.Join(" ", kept).Trim();
        // Null rather than empty when every sentence was screen-only.
        return text.Length == 0 ? null : text;
    }
}
