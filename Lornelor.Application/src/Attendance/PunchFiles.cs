using System.Globalization;
using System.Text;

namespace Lornelor.Application.Features.Attendance;

// Reading a fingerprint machine's spreadsheet of punches.
//
// The format varies. Some machines drop each punch on its own line with a date and a time; the common pull gives a row per
// person per day with an "In" column and an "Out" column. Both are read. Dates come as 30/04/2025, 30-Apr-2025, 2025-04-30,
// as a spreadsheet serial number (45658), or as a badge's date with time (30-04-2025 08:01:22). clocktime likewise.
//
// Day first. We are india here: "04/05/2025" means 4 May, and a machine that says otherwise is wrong.

public static class PunchFiles
{
    // Every row of the file as its cells, the text cut into rows and cells, header row or not.
    // Cells are trimmed and numbers stay text: "03" is not "3".
    // Tabs, commas and semicolons are all accepted between cells.
    public static List<IReadOnlyList<string>> SplitText(string text)
    {
        var lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').Where(l => l.Trim().Length > 0).ToList();
        var split = lines.Take(20).ToList();
        var delimiter = split.Any(l => l.Contains('\t')) ? '\t' : split.Count(l => l.Contains(';')) > split.Count(l => l.Contains(',')) ? ';' : ',';
        return lines.Select(l => (IReadOnlyList<string>)Split(l, delimiter)).ToList();
    }

    private static List<string> Split(string line, char delimiter)
    {
        var cells = new List<string>(); var cell = new StringBuilder(); var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"') { if (quoted && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; } else quoted = !quoted; }
            else if (c == delimiter && !quoted) { cells.Add(cell.ToString().Trim()); cell.Clear(); }
            else cell.Append(c);
        }
        cells.Add(cell.ToString().Trim());
        return cells;
    }

    public static (List<MachinePunch> punches, List<string> warnings) Read(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var punches = new List<MachinePunch>();
        var warnings = new List<string>();
        if (rows.Count == 0) return (punches, new List<string> { "The file is empty." });

        var first = rows[0];
        int idColumn = -1, dateColumn = -1, dateAndTime = -1, inColumn = -1, outColumn = -1;
        int bodyFrom;

        // If the first row already holds a date where its second cell would be, there are no headings at all:
        // a column is named by what is in it. A file is "<number>, <punch time>" and nothing else.
        if (first.Count >= 2 && !string.IsNullOrWhiteSpace(first[0]) && ParseDateTime(first[1]) is not null)
        {
            idColumn = 0; dateAndTime = 1; bodyFrom = 0;
        }
        else
        {
            var headings = first.Select(Normalise).ToList();
            idColumn = Find(headings, IdHeadings);
            dateColumn = Find(headings, DateHeadings);
            dateAndTime = Find(headings, DateTimeHeadings);
            inColumn = Find(headings, InHeadings);
            outColumn = Find(headings, OutHeadings);
            if (dateAndTime == inColumn || dateAndTime == outColumn) dateAndTime = -1;
            bodyFrom = 1;
        }

        if (idColumn < 0)
            return (punches, new List<string> { "The file has no column for the person's number on the machine. " +
                                                "Name it \"AC-No.\", \"User ID\" or \"Employee Code\"." });

        if (dateAndTime < 0 && dateColumn < 0)
            return (punches, new List<string> { "The file has no column for the punch time. Name it \"Time\" (date and time), " +
                                                "or have \"Date\" with \"Time\", or \"Date\" with \"In\" and \"Out\"." });

        if (dateAndTime < 0 && inColumn < 0 && outColumn < 0)
            return (punches, new List<string> { "The file has a date but no time: add a \"Time\" column, or \"In\" and \"Out\" columns." });

        for (var r = bodyFrom; r < rows.Count; r++)
        {
            var row = rows[r];
            string? id = Cell(row, idColumn)?.Trim();
            if (string.IsNullOrWhiteSpace(id)) continue;

            // "101.0" is a number Excel wrote as a number, not a person called 101.
            if (id.EndsWith(".0", StringComparison.Ordinal) && id[..^2].All(char.IsAsciiDigit)) id = id[..^2];

            int shown = r + 1;

            // A date and a time in separate cells: the date, and then whatever the time can be read from.
            if (dateColumn >= 0 && (inColumn >= 0 || outColumn >= 0) && dateAndTime < 0)
            {
                if (ParseDateTime(Cell(row, dateColumn)) is not DateTime day) { warnings.Add($"Row {shown}: can't read the date \"{Cell(row, dateColumn)}\"."); continue; }
                foreach (var c in new[] { inColumn, outColumn }.Where(c => c >= 0))
                {
                    var text = Cell(row, c);
                    if (string.IsNullOrWhiteSpace(text) || text.Trim() is "-" or "--") continue;
                    if (ParseTime(text) is TimeSpan tod)
                        punches.Add(new MachinePunch(id, day.Date + tod));
                    else
                        warnings.Add($"Row {shown}: can't read the time \"{text}\".");
                }
                continue;
            }

            var stamp = dateAndTime >= 0 ? Cell(row, dateAndTime) : null;
            DateTime? when = null;
            if (dateColumn >= 0 && dateColumn != dateAndTime)
            {
                if (ParseDateTime(stamp) is DateTime full && !IsTimeOnly(stamp)) when = full;
                else if (ParseDateTime(Cell(row, dateColumn)) is DateTime day && ParseTime(stamp) is TimeSpan tod)
                    when = day.Date + tod;
            }
            else
                when = ParseDateTime(stamp);

            if (when is DateTime moment)
                punches.Add(new MachinePunch(id, moment));
            else
                warnings.Add($"Row {shown}: can't read the punch time \"{stamp ?? Cell(row, dateColumn)}\".");
        }
        return (punches, warnings);
    }

    private static int Find(List<string> headings, string[] names) =>
        names.Select(n => headings.IndexOf(n)).FirstOrDefault(i => i >= 0, -1);

    private static string? Cell(IReadOnlyList<string> row, int index) => index < 0 || index >= row.Count ? null : row[index];

    private static string Normalise(string heading) => new((heading ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    // A time alone, no day. ParseTime also reads a whole date such as "30/04/2025" and gives back its time of day.
    private static bool IsTimeOnly(string? text) =>
        text is not null && ParseTime(text) is not null
        && !text.Contains('/') && !text.Contains('-') && !(double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n >= 1);

    // ----- Dates and times ------------------------------------------------------------

    public static DateTime? ParseDateTime(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = text.Trim();

        // A spreadsheet date, which is a number of days since 1899. 20000..80000 is about 1954..2119; anything else is not one.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && !(s.Length == 8 && s.All(char.IsAsciiDigit)))
            return number is > 20000 and < 80000 ? DateTime.FromOADate(number) : null;

        if (DateTime.TryParseExact(s, AllFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out var parsed))
            return parsed;

        // The slash and the dash, read day first: 30/04/2025, as culture "en-GB" reads them.
        return DateTime.TryParse(s, DayFirst, DateTimeStyles.AllowWhiteSpaces, out var any) ? any : null;
    }

    public static TimeSpan? ParseTime(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = text.Trim();

        // A spreadsheet time is the fraction of a day: 0.5 is noon. It is rounded to the whole second.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && !(s.Length == 4 && s.All(char.IsAsciiDigit)))
        {
            var day = number - Math.Floor(number);
            return number is >= 0 and < 80000 ? TimeSpan.FromMinutes(Math.Round(day * 24 * 60 * 60) / 60) : null;
        }

        if (DateTime.TryParseExact(s,
                new[] { "HH:mm:ss", "H:mm:ss", "HH:mm", "H:mm", "hh:mm:ss tt", "h:mm:ss tt", "hh:mm tt", "h:mm tt", "h:mmtt", "HHmm" },
                CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed))
            return parsed.TimeOfDay;

        return ParseDateTime(s) is DateTime any ? any.TimeOfDay : null; // "30/04/2025 08:01:00" given as the punch time
    }

    private static readonly string[] IdHeadings =
    {
        "acno", "userid", "enrollno", "enrollnumber", "enno", "empid", "employeeid", "personid", "pin",
        "badgenumber", "staffno", "machineno", "machineid", "attendanceid", "deviceid",
        "empcode", "employeecode", "code", "id", "no", "number"
    };
    private static readonly string[] DateTimeHeadings = { "datetime", "dateandtime", "punchtime", "checktime", "logtime", "attendancetime", "recordtime", "timestamp", "punch", "time" };
    private static readonly string[] DateHeadings = { "date", "punchdate", "attendancedate", "workdate", "day" };
    private static readonly string[] InHeadings = { "in", "timein", "clockin", "checkin", "intime", "firstin", "onduty" };
    private static readonly string[] OutHeadings = { "out", "timeout", "clockout", "checkout", "outtime", "lastout", "offduty" };

    private static readonly CultureInfo DayFirst = CultureInfo.GetCultureInfo("en-GB");

    private static readonly string[] DateFormats =
        { "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy", "dd.MM.yyyy", "yyyy-MM-dd", "yyyy/MM/dd", "dd-MMM-yyyy", "d-MMM-yyyy", "dd MMM yyyy", "d MMM yyyy", "dd/MM/yy", "d/M/yy", "dd-MMM-yy", "yyyyMMdd" };
    private static readonly string[] TimeFormats =
        { "", " HH:mm:ss", " H:mm:ss", " HH:mm", " H:mm", " hh:mm:ss tt", " h:mm:ss tt", " hh:mm tt", " h:mm tt", "THH:mm:ss", "THH:mm", " HH:mm:ss.fff" };
    private static readonly string[] AllFormats = DateFormats.SelectMany(d => TimeFormats.Select(t => d + t)).ToArray();
}
