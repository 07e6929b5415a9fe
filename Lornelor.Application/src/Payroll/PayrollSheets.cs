/*
 * Reads uploaded payroll spreadsheets and builds the heading lists for the sheets that are
 * downloaded. Index maps each normalised header to its column, case-insensitively. ItemColumns
 * finds which pay items have a column on the sheet. ApplyRun then merges salary-sheet rows into a
 * copy of the staged run lines, matching rows to employees by code. ReadEmployees turns
 * employee-sheet rows into EmployeeSheetRow records. A row with any unreadable value is skipped
 * whole and reported with its row number, while rows with a blank code are ignored silently.
 */
using Lornelor.Application.Features.Import;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// The Excel side of payroll — the two sheets HR downloads and fills in.
/// Column names come *from* the setup, never from a constant, so adding a tax or an allowance
/// just adds a column rather than editing a sheet format.
/// </summary>
public static class PayrollSheets
{
    /// <summary>
    /// Fixed headings. Lookups through Index ignore case, so a sheet's header casing need not match
    /// these exactly.
    /// </summary>
    public const string Code = "Code";
    public const string Name = "Name";
    public const string Salary = "Salary (Yes/No)";
    public const string UnpaidDays = "Unpaid days";
    public const string Designation = "Designation";
    public const string Cnic = "CNIC";
    public const string JoinedOn = "Joined on";
    public const string Basic = "Basic salary";
    public const string IncomeTax = "Income tax (Yes/No)";
    public const string Eobi = "EOBI (Yes/No)";
    public const string Active = "Active (Yes/No)";

    /// <summary>
    /// Allowances get "+ " and every other item gets a true minus sign "− " rather than a hyphen,
    /// which Normal restores when a sheet comes back with a hyphen.
    /// </summary>
    public static string Heading(PayItem item) => (item.IsAllowance ? "+ " : "− ") + item.Name;

    /// <summary>The active, month-varying items — the columns of the salary sheet.</summary>
    public static IReadOnlyList<PayItem> Columns(IReadOnlyList<PayItem> items)
        => items.Where(i => i.IsActive && i.Id != PayItems.UnpaidLeaveId).OrderBy(i => i.Kind).ToList();

    /// <summary>
    /// Four fixed headings, followed by one signed heading per item from Columns, in Kind order.
    /// </summary>
    public static IReadOnlyList<string> RunHeadings(IReadOnlyList<PayItem> items)
        => new List<string> { Code, Name, Salary, UnpaidDays }.Concat(Columns(items).Select(Heading)).ToList();

    /// <summary>
    /// The same item columns as the salary sheet, after nine fixed master-data headings.
    /// </summary>
    public static IReadOnlyList<string> EmployeeHeadings(IReadOnlyList<PayItem> items)
        => new List<string> { Code, Name, Designation, Cnic, JoinedOn, Basic, IncomeTax, Eobi, Active }
            .Concat(Columns(items).Select(Heading)).ToList();

    /// <summary>
    /// Writes a salary sheet back onto the staged run. Only the people *on the sheet* are touched.
    /// </summary>
    public static (List<PayrollLineInput> Run, List<string> Skipped) ApplyRun(
        ImportSheet sheet,
        IReadOnlyList<PayItem> items,
        IReadOnlyList<PayrollLineInput> current,
        IReadOnlyDictionary<string, Guid> employeesByCode)
    {
        var skipped = new List<string>();
        // Working on a new list means replacing or adding lines never alters the caller's list.
        var run = current.ToList();

        var col = Index(sheet);
        // Without a Code column no row can be matched, so the run comes back unchanged with a
        // single message.
        if (!col.TryGetValue(Code, out var codeCol))
        {
            return (run, new List<string> { "The sheet has no \"Code\" column. Download the payroll sheet from LORNELOR and fill that in." });
        }

        // Only items whose heading is on the sheet are touched; items without a column keep their
        // stored amounts (see keep below).
        var columns = ItemColumns(col, items);

        foreach (var row in sheet.Rows)
        {
            var code = Cell(row, codeCol);
            // Rows with no code are passed over without a message.
            if (string.IsNullOrWhiteSpace(code)) continue;
            if (!employeesByCode.TryGetValue(code.Trim(), out var employeeId))
            {
                skipped.Add($"Row {row.RowNumber}: no employee with code {code.Trim()}.");
                continue;
            }

            var index = run.FindIndex(l => l.EmployeeId == employeeId);
            // An employee not yet in the run starts with salary included, zero unpaid days and no
            // items.
            var line = index >= 0 ? run[index] : new PayrollLineInput(employeeId, true, 0m, Array.Empty<PayLine>());

            // "includesSalary" is the checkbox — keep the stored value when the cell is blank.
            var includesSalary = col.TryGetValue(Salary, out var salaryCol) ? YesNo(Cell(row, salaryCol)) ?? line.IncludesSalary : line.IncludesSalary;

            var unpaid = line.UnpaidDays;
            if (col.TryGetValue(UnpaidDays, out var unpaidCol))
            {
                // A blank cell parses as 0, so it clears unpaid days rather than keeping the
                // stored value. A negative or unreadable value drops the whole row.
                if (!Number(Cell(row, unpaidCol), out var d) || d < 0)
                {
                    skipped.Add($"Row {row.RowNumber}: unpaid days \"{Cell(row, unpaidCol)}\" isn't a number.");
                    continue;
                }
                unpaid = d;
            }

            // Keeps the stored items that have no column on this sheet; items that do have a
            // column are rebuilt from the cells below.
            var keep = line.Items.Where(i => columns.All(c => c.Item.Id != i.ItemId)).ToList();
            // Goes false on the first bad amount so the row is abandoned whole and never half
            // applied.
            var any = true;
            foreach (var (item, columnIndex) in columns)
            {
                if (!Number(Cell(row, columnIndex), out var amount) || amount < 0)
                {
                    skipped.Add($"Row {row.RowNumber}: {item.Name} \"{Cell(row, columnIndex)}\" isn't an amount.");
                    any = false;
                    break;
                }
                // Zero or blank amounts add nothing, so clearing a cell removes that item from the
                // employee's line.
                if (amount > 0) keep.Add(PayItems.Line(item, amount));
            }
            if (!any) continue;

            var changed = new PayrollLineInput(employeeId, includesSalary, unpaid, keep);
            // The line is replaced where the employee already had one and appended otherwise, so
            // each employee keeps at most one line.
            if (index >= 0) run[index] = changed;
            else run.Add(changed);
        }

        return (run, skipped);
    }

    /// <summary>The employee sheet: the master, and optionally the default figures.</summary>
    public static (List<EmployeeSheetRow> Rows, List<string> Problems) ReadEmployees(ImportSheet sheet, IReadOnlyList<PayItem> items)
    {
        var problems = new List<string>();
        var rows = new List<EmployeeSheetRow>();

        var col = Index(sheet);
        // Both columns are required; without either, no rows are read and one message is returned.
        if (!col.TryGetValue(Code, out var codeCol) || !col.TryGetValue(Name, out var nameCol))
        {
            return (rows, new List<string> { "The sheet needs \"Code\" and \"Name\" columns. Download the employees sheet from LORNELOR and fill that in." });
        }

        var columns = ItemColumns(col, items);

        foreach (var row in sheet.Rows)
        {
            // Rows with a blank code are ignored silently, as in ApplyRun.
            var code = Cell(row, codeCol)?.Trim();
            if (string.IsNullOrWhiteSpace(code)) continue;
            var name = Cell(row, nameCol)?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                problems.Add($"Row {row.RowNumber}: enter the name.");
                continue;
            }

            // Null means the column is absent or the cell is empty, which keeps "not given" apart
            // from an entered 0.
            decimal? basic = null;
            var basicRaw = LookedUp(row, col, Basic);
            if (basicRaw != null)
            {
                if (!Number(basicRaw, out var b) || b < 0) { problems.Add($"Row {row.RowNumber}: basic salary \"{basicRaw}\" isn't an amount."); continue; }
                basic = b;
            }

            DateTime? joined = null;
            var joinedRaw = LookedUp(row, col, JoinedOn);
            if (joinedRaw != null)
            {
                // An unreadable date drops the row and reports the raw text.
                if (Date(joinedRaw) is { } d) joined = d;
                else { problems.Add($"Row {row.RowNumber}: joined on \"{joinedRaw}\" isn't a date."); continue; }
            }

            var items2 = new List<EmployeePayItem>();
            var any = true;
            foreach (var (item, columnIndex) in columns)
            {
                if (!Number(Cell(row, columnIndex), out var amount) || amount < 0)
                {
                    problems.Add($"Row {row.RowNumber}: {item.Name} \"{Cell(row, columnIndex)}\" isn't an amount.");
                    any = false;
                    break;
                }
                if (amount > 0) items2.Add(new EmployeePayItem(item.Id, amount));
            }
            if (!any) continue;

            // Items is null when the sheet has no item columns at all, but is an empty list when
            // the columns exist and every cell is blank or zero.
            rows.Add(new EmployeeSheetRow(
                row.RowNumber,
                code,
                name,
                LookedUp(row, col, Designation),
                LookedUp(row, col, Cnic),
                joined,
                basic,
                YesNo(LookedUp(row, col, IncomeTax)),
                YesNo(LookedUp(row, col, Eobi)),
                YesNo(LookedUp(row, col, Active)),
                columns.Count > 0 ? items2 : null));
        }

        return (rows, problems);
    }

    private static Dictionary<string, int> Index(ImportSheet sheet)
    {
        // TryAdd keeps the first column when a heading repeats, and the comparer makes lookups
        // ignore case.
        var col = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < sheet.Headers.Count; i++)
        {
            var h = Normal(sheet.Headers[i]);
            // Blank headers are left out, so they can never match.
            if (h is { Length: > 0 }) col.TryAdd(h, i);
        }
        return col;
    }

    /// <summary>
    /// The item's own heading goes through Normal as well, so "-Tax" on the sheet and the item
    /// heading "− Tax" both come out as "− Tax" and match.
    /// </summary>
    private static List<(PayItem Item, int Column)> ItemColumns(Dictionary<string, int> col, IReadOnlyList<PayItem> items)
        => items
            .Select(i => (Item: i, Column: col.TryGetValue(Normal(Heading(i)), out var c) ? (int?)c : null))
            .Where(x => x.Column != null)
            .Select(x => (x.Item, x.Column!.Value))
            .ToList();

    /// <summary>
    /// Headings survive round trips through Excel, which may turn the minus sign into a hyphen
    /// or drop the space after the sign.
    /// </summary>
    private static string? Normal(string heading)
    {
        var h = heading?.Trim();
        if (string.IsNullOrEmpty(h)) return h;
        // A leading hyphen becomes the minus sign, e.g. "-Tax" becomes "−Tax" and then gets its
        // space below.
        if (h.StartsWith('-')) h = "−" + h[1..];
        // The length check keeps a bare sign such as "+" from being given a trailing space.
        if ((h.StartsWith('+') || h.StartsWith('−')) && h.Length > 1 && h[1] != ' ')
        {
            h = h[0] + " " + h[1..];
        }
        return h;
    }

    /// <summary>
    /// Cells past the end of a short row read as null, i.e. blank, instead of throwing.
    /// </summary>
    private static string? Cell(ImportSheetRow row, int index)
        => index < row.Cells.Count ? row.Cells[index] : null;

    private static bool Number(string? text, out decimal value)
    {
        value = 0m;
        // Blank counts as a valid 0, so callers treat empty cells as "nothing entered".
        if (string.IsNullOrWhiteSpace(text)) return true; // blank = not entered
        // Commas are stripped as thousands separators, e.g. "12,500.50" parses as 12500.50, and
        // invariant culture fixes '.' as the decimal point.
        return decimal.TryParse(text.Trim().Replace(",", ""), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive; anything unrecognised gives null, which ApplyRun
    /// treats as "keep the stored value".
    /// </summary>
    private static bool? YesNo(string? text) => text?.Trim().ToLowerInvariant() switch
    {
        "yes" or "true" or "1" or "y" or "✓" => true,
        "no" or "false" or "0" or "n" => false,
        _ => null,
    };

    /// <summary>Excel dates arrive as serial numbers often enough to need the fallback.</summary>
    private static DateTime? Date(string? text)
    {
        // Numeric text strictly between 1 and 80000 is read as an OLE Automation serial, and any
        // time part is dropped.
        if (double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var serial) && serial is > 1 and < 80000)
        {
            return DateTime.FromOADate(serial).Date;
        }

        // Formats are tried in order with invariant culture, and the first match wins, so slash
        // dates are read day-first.
        foreach (var format in new[] { "dd-MMM-yyyy", "d-MMM-yyyy", "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "dd-MM-yyyy", "d MMM yyyy" })
        {
            if (DateTime.TryParseExact(text, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                return d.Date;
        }

        // Null when neither the serial nor any format fits.
        return null;
    }

    /// <summary>The cell under a heading, or <c>null</c> when the column isn't there at all.</summary>
    private static string? LookedUp(ImportSheetRow r, Dictionary<string, int> col, string heading)
        => col.TryGetValue(heading, out var c) && Cell(r, c) is { Length: > 0 } text ? text.Trim() : null;
}

/// <summary>
/// Nullable fields are null when their column is absent or the cell is blank or unrecognised, so
/// "not given" stays apart from a real value.
/// </summary>
public sealed record EmployeeSheetRow(
    int RowNumber,
    string Code,
    string Name,
    string? Designation,
    string? Cnic,
    DateTime? JoinedOn,
    decimal? BasicSalary,
    bool? IncomeTax,
    bool? Eobi,
    bool? Active,
    IReadOnlyList<EmployeePayItem>? Items);
