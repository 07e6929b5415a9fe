using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Lornelor.Application.Features.Reporting;

// ---------------------------------------------------------------
// TableExport — PDF + Excel for the lists.
//
// An ExportTable is a title, the columns (and which of them are
// numbers), and the cells as text — text because that is what goes in
// a PDF cell, an Excel cell and a filter, and nothing is lost by it.
// ---------------------------------------------------------------

public sealed record ExportColumn(string Header, bool Number = false);

public sealed record ExportTable(
    string Title,
    string Subtitle,
    IReadOnlyList<ExportColumn> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows)
{
    // Typed rows, still going through Text — the one place numbers
    // and dates become text, so a PDF and the grid never disagree.
    public static ExportTable From<T>(
        string title, string subtitle,
        IReadOnlyList<ExportColumn> columns,
        IEnumerable<T> items, Func<T, IEnumerable<object?>> cells) =>
        new(title, subtitle, columns,
            items.Select(i => cells(i).Select(TableExport.Text).ToList()).ToList());

    public IReadOnlyList<string>? Totals { get; init; }
    public string? Note { get; init; }
}

public static class TableExport
{
    public const int PortraitColumns = 6;
    public const int A4Columns = 16;

    // Cells come out as text everywhere.  Culture is pinned so the same
    // list opens the same way on any workstation, and a time is shown
    // only when the value has one.
    public static string Text(object? value) => value switch
    {
        null             => "",
        string s         => s,
        decimal v        => v.ToString("N2", CultureInfo.InvariantCulture),
        double v         => v.ToString("N2", CultureInfo.InvariantCulture),
        float v          => v.ToString("N2", CultureInfo.InvariantCulture),
        int v            => v.ToString("N0", CultureInfo.InvariantCulture),
        long v           => v.ToString("N0", CultureInfo.InvariantCulture),
        DateTime v       => v.TimeOfDay == TimeSpan.Zero
                            ? v.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)
                            : v.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture),
        DateOnly v       => v.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
        bool v           => v ? "Yes" : "No",
        _                => value.ToString() ?? "",
    };

    // ---------------------------------------------------------------
    // PAGE — a table is landscape once it will not fit across the
    // portrait page; beyond A4Columns it goes to A3 landscape.
    // ---------------------------------------------------------------

    public static bool Landscape(ExportTable table) =>
        table.Columns.Count > PortraitColumns
        || Weights(table).Sum() > 70f;

    /// <summary>
    /// A table with more than 16 columns goes to A3 landscape whatever its widths.
    /// </summary>
    public static string Paper(ExportTable table) =>
        table.Columns.Count <= A4Columns ? (Landscape(table) ? "A4 landscape" : "A4") : "A3 landscape";

    public static float FontSize(ExportTable table) => table.Columns.Count switch
    {
        <= 8               => 8.5f,
        <= 12              => 7.5f,
        <= A4Columns       => 6.5f,
        _                  => 6f,
    };

    // Relative column widths, for the grid and the PDF alike — the
    // header and the longest line of each cell in the first 500 rows
    // and the totals, clamped so no column runs away.
    public static IReadOnlyList<float> Weights(ExportTable table)
    {
        // Headers count for 4 to 18 and cells for 4 to 40, so a 55-character cell weighs 40 and an
        // empty one weighs 4.
        var w = table.Columns.Select(c => (float)Math.Clamp(Longest(c.Header), 4, 18)).ToArray();
        var sample = table.Rows.Take(500)
            .Concat(table.Totals is not null ? new[] { table.Totals } : Array.Empty<IReadOnlyList<string>>());
        foreach (var row in sample)
        {
            // Cells beyond the header count are ignored. A short row leaves the later widths as
            // they were.
            for (var i = 0; i < w.Length && i < row.Count; i++) w[i] = Math.Max(w[i], Math.Clamp(Longest(row[i]), 4, 40));
        }
        return w;
    }

    /// <summary>
    /// For a multi-line cell only its longest line counts. An empty cell gives 0, which the clamp
    /// raises to 4.
    /// </summary>
    static int Longest(string text) => string.IsNullOrEmpty(text) ? 0 : text.Split('\n').Max(l => l.Length);

    // Title plus the date (today unless given), made filename-safe.
    public static string FileName(string title, string extension, DateTime? on = null)
    {
        var whole = $"{title} {(on ?? DateTime.Today).ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)}";
        // The Windows-invalid characters are added because the platform list differs by OS, and
        // names should come out the same everywhere.
        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }));
        // A leading dot on the extension is dropped, so "pdf" and ".pdf" give the same name.
        return new string(whole.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray()).Trim()
            + "." + extension.TrimStart('.');
    }

    // ---------------------------------------------------------------
    // The CSV goes back in, too.  A quoted cell stays one cell, so a
    // comma inside it is text and not a new column.
    // ---------------------------------------------------------------

    public static ExportTable FromCsv(string title, string subtitle, string csv)
    {
        // Stripping the byte-order mark keeps it out of the first header.
        var lines = ReadCsv(csv.TrimStart('\uFEFF'));
        if (lines.Count == 0) return new ExportTable(title, subtitle, Array.Empty<ExportColumn>(), Array.Empty<IReadOnlyList<string>>());

        var header = lines[0];
        // Blank rows are dropped. Rows may still be shorter or longer than the header.
        var rows = lines.Skip(1).Where(r => r.Any(c => c.Length > 0)).Select(r => (IReadOnlyList<string>)r).ToList();

        // A column is a number when every non-empty cell in it parses
        // as one.
        var columns = header.Select((h, i) =>
        {
            // A missing cell in a short row counts as empty, not as a failed number.
            var cells = rows.Select(r => i < r.Count ? r[i] : "").Where(v => v.Length > 0).ToList();
            // Only plain numbers such as "1,250.00" qualify here, so one "(1,250.00)" or "12%"
            // cell makes the whole column text. A column with no values is never numeric.
            var numeric = cells.Count > 0 && cells.All(v => decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out _));
            return new ExportColumn(h, numeric);
        }).ToList();

        return new ExportTable(title, subtitle, columns, rows);
    }

    // Minimal RFC-4180 reader — quoted cells, doubled quotes, CRLF or LF.
    public static IReadOnlyList<IReadOnlyList<string>> ReadCsv(string csv)
    {
        var rows = new List<IReadOnlyList<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;

        for (var i = 0; i < csv.Length; i++)
        {
            var ch = csv[i];
            if (quoted)
            {
                // Inside quotes a doubled quote is one literal quote; a single quote closes the
                // quoted part, and the text after it joins the same cell.
                if (ch == '"' && i + 1 < csv.Length && csv[i + 1] == '"') { cell.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else cell.Append(ch);
                continue;
            }
            switch (ch)
            {
                case '"': quoted = true; break;
                case ',': row.Add(cell.ToString()); cell.Clear(); break;
                case '\n':
                case '\r':
                    // A CR followed by LF is one line end, so CRLF files give no empty rows
                    // between lines; a lone CR or LF also ends a row.
                    if (ch == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++;
                    row.Add(cell.ToString()); cell.Clear();
                    rows.Add(row); row = new List<string>();
                    break;
                default: cell.Append(ch); break;
            }
        }
        // Keeps a last row that has no line end after it. A file ending in a newline adds no empty
        // row here.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }

    // ---------------------------------------------------------------
    // THE UNIT — a cell that is "0.300 BAGS" or "1 250 HRS" comes apart
    // into its number and its unit.  The split is done only for the
    // Excel table; the PDF and the CSV keep the cell's own text.
    // ---------------------------------------------------------------

    // Number first, then words: "0.300 BAGS", "40 ROLLS", "1 250 HRS".
    // A space between them, so "₱1,250.00" is not one of these.
    static readonly Regex WithUnit = new(
        @"^\s*(\(?-?[\d,]+(?:\.\d+)?\)?)\s+(\p{L}[\p{L}\d .\-/]*)\s*$",
        RegexOptions.Compiled);

    public static (string Number, string Unit)? SplitUnit(string? text)
    {
        var m = text is null ? null : WithUnit.Match(text);
        // The number keeps its commas and brackets here. NumberText removes them later.
        return m is null || !m.Success ? null : (m.Groups[1].Value, m.Groups[2].Value.Trim());
    }

    public static ExportTable ForExcel(ExportTable table)
    {
        // Totals take part in the split decision, so a totals cell without a unit keeps the whole
        // column unsplit.
        var lines = table.Totals is not null
            ? table.Rows.Append(table.Totals).ToList()
            : table.Rows;

        // Which columns get a unit column beside them — see Split.
        var split = table.Columns.Select((c, i) => Split(c, i, lines)).ToArray();

        var columns = new List<ExportColumn>();
        for (var i = 0; i < table.Columns.Count; i++)
        {
            columns.Add(table.Columns[i]);
            // The unit column goes right after its source column and shifts the later output
            // columns. Shape still reads input cells by their original index.
            if (split[i]) columns.Add(new ExportColumn($"{table.Columns[i].Header} unit"));
        }

        IReadOnlyList<string> Shape(IReadOnlyList<string> row)
        {
            var cells = new List<string>();
            for (var i = 0; i < table.Columns.Count; i++)
            {
                var cell = i < row.Count ? row[i] ?? "" : "";
                var c = table.Columns[i];

                if (split[i] && SplitUnit(cell) is (var number, var unit))
                {
                    // Gives grouping-free text, so "45,760.00 BAGS" becomes "45760.00" and "BAGS".
                    cells.Add(NumberText(number));
                    cells.Add(unit);
                    continue;
                }
                // Non-number text in a number column, such as "—", passes through as it is.
                cells.Add(c.Number && Number(cell) is not null ? NumberText(cell) : cell);
                // A blank unit cell keeps every row as wide as the widened header.
                if (split[i]) cells.Add("");
            }
            return cells;
        }

        return new ExportTable(table.Title, table.Subtitle, columns,
            table.Rows.Select(Shape).ToList())
        {
            Totals = table.Totals is null ? null : Shape(table.Totals),
            Note = table.Note,
        };
    }

    // Only a number column is split, and then the whole column or
    // nothing: every non-blank value in it must carry a unit.  Values
    // without one leave the unit cell blank.
    static bool Split(ExportColumn c, int i, IReadOnlyList<IReadOnlyList<string>> lines)
    {
        if (!c.Number) return false;

        var cells = lines
            .Select(r => i < r.Count ? r[i] : "")
            .Where(v => !string.IsNullOrWhiteSpace(v) && v.Trim() != "—")
            .ToList();

        return cells.Count > 0 && cells.Any(v => v.Length > 0)       // has something in it…
            && cells.All(v => SplitUnit(v) is not null);              // …and it is all quantities
    }

    // The number back out of what a screen printed, whatever grouping
    // or accounting shape the screen put it in:
    //   "45,760.00"  "(1,250.00)"  "38,515.50"  "12%"
    // null = not a number (a name, a date).
    public static decimal? Number(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        // A value is negative only when both brackets are present, so "(1,250.00)" gives -1250.00.
        var negative = t.StartsWith('(') && t.EndsWith(')');
        if (negative) t = t[1..^1];                                 // (1,250.00)
        // The percent sign is only dropped, so "12%" gives 12, not 0.12.
        if (t.EndsWith('%')) t = t[..^1];                           // 12%
        return decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out var n)
            ? (negative ? -n : n) : null;
    }

    // The number as plain invariant text without grouping, so Excel
    // stores it as a number; anything that is not a number passes
    // through unchanged.
    static string NumberText(string v) =>
        Number(v) is decimal n ? n.ToString(CultureInfo.InvariantCulture) : v;
}
