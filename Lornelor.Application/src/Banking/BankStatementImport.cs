/*
 * Turns a spreadsheet of bank statement rows into dated, signed amounts, then pairs those amounts
 * with ledger lines for reconciliation. Read locates a heading row, maps its columns by known
 * names and converts each later row through Number. Match then assigns each statement row at most
 * one ledger line, processing the rows in date order. Any ledger line that has been claimed is
 * unavailable to later rows. Neither method touches a database.
 */
using System.Globalization;
using SpreadsheetTable = System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<string>>;
using Lornelor.Application.Features.Attendance;

namespace Lornelor.Application.Features.Banking;

/// <summary>Pure parsing + matching for the bank-reconciliation screen (testable without a database).</summary>
public static class BankStatementImport
{
    /// <summary>
    /// Headings are compared after trimming and lowercasing, and each must equal a listed name
    /// exactly. "Txn Date" matches, but "Txn Date (DD/MM)" does not.
    /// </summary>
    static readonly string[] DateNames = { "date", "txn date", "transaction date", "value date", "posting date", "tran date" };
    static readonly string[] TextNames = { "description", "narration", "particulars", "details", "remarks", "transaction details" };
    static readonly string[] OutNames = { "debit", "withdrawal", "withdrawals", "dr", "paid out", "debit amount" };
    static readonly string[] InNames = { "credit", "deposit", "deposits", "cr", "paid in", "credit amount" };
    static readonly string[] AmountNames = { "amount", "transaction amount" };

    /// <summary>Statement rows as signed amounts: deposits positive, withdrawals negative.</summary>
    public static (List<StatementRow> Rows, List<string> Problems) Read(SpreadsheetTable table)
    {
        var rows = new List<StatementRow>();
        var problems = new List<string>();

        int head = -1, dateCol = -1, textCol = -1, outCol = -1, inCol = -1, amountCol = -1;
        // Only the first 30 rows are searched. Each pass reassigns every column index, so the
        // indexes kept are those of the row that qualified.
        for (int i = 0; i < Math.Min(table.Count, 30); i++)
        {
            var heads = table[i].Select(h => (h ?? "").Trim().ToLowerInvariant()).ToList();
            int Find(string[] names) => heads.FindIndex(h => names.Contains(h));
            dateCol = Find(DateNames);
            textCol = Find(TextNames);
            outCol = Find(OutNames);
            inCol = Find(InNames);
            amountCol = Find(AmountNames);
            // A heading row needs a date column plus at least one amount-type column. The
            // description column is optional. head points to the first data row below it.
            if (dateCol >= 0 && (amountCol >= 0 || outCol >= 0 || inCol >= 0)) { head = i + 1; break; }
        }
        if (head < 0)
        {
            problems.Add("No heading row with a date and amounts (Debit / Credit, Withdrawal / Deposit, or Amount).");
            return (rows, problems);
        }

        // A missing column (index -1) or a row shorter than the heading yields null instead of
        // throwing.
        string? Cell(int i, IReadOnlyList<string> cells) => i < 0 || i >= cells.Count ? null : cells[i]?.Trim();

        for (int i = head; i < table.Count; i++)
        {
            var cells = table[i];
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            var date = Attendance.PunchFiles.ParseDateTime(Cell(dateCol, cells));
            if (date is null)
            {
                // Opening-balance / total rows carry no date — skip quietly.
                if (!string.IsNullOrWhiteSpace(Cell(dateCol, cells))) problems.Add($"Row {i + 1}: can't read the date \"{Cell(dateCol, cells)}\".");
                continue;
            }
            decimal amount;
            // A parsable single Amount column wins. Otherwise the amount is credit minus debit.
            // For example, an empty credit cell with a debit of "1,500" gives 0 - 1500 = -1500.
            if (amountCol >= 0 && Number(Cell(amountCol, cells)) is decimal signed)
            {
                amount = signed;        // signed already
            }
            else
            {
                var credit = Number(Cell(inCol, cells)) ?? 0;
                // Abs makes a debit column written as "-1500" or "(1500)" still count as money
                // out.
                var debit = Math.Abs(Number(Cell(outCol, cells)) ?? 0);
                amount = credit - debit;
            }
            // Rows that net to zero, such as an empty amount cell, are dropped without a problem
            // entry.
            if (amount == 0) continue;
            // The time of day is dropped, and a row with no description column gets an empty
            // string.
            rows.Add(new StatementRow(date.Value.Date, Cell(textCol, cells) ?? "", amount));
        }
        return (rows, problems);
    }

    /// <summary>
    /// Strips thousands separators, currency tags and DR/CR markers, and treats a trailing DR or
    /// surrounding parentheses as negative. For example, "(1,200.50)" becomes -1200.50, "500 DR"
    /// becomes -500, and "Rs 300 CR" becomes 300.
    /// </summary>
    static decimal? Number(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var t = s.Replace(",", "").Replace("PKR", "", StringComparison.OrdinalIgnoreCase).Replace("Rs", "", StringComparison.OrdinalIgnoreCase).Trim();
        var negative = t.EndsWith("DR", StringComparison.OrdinalIgnoreCase) || (t.StartsWith('(') && t.EndsWith(')'));
        t = t.Trim('(', ')').Replace("DR", "", StringComparison.OrdinalIgnoreCase).Replace("CR", "", StringComparison.OrdinalIgnoreCase).Trim();
        // The invariant culture means "." is the decimal point. Text that still fails to parse
        // returns null, which Read treats like an empty cell.
        if (!decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)) return null;
        return negative ? -Math.Abs(v) : v;
    }

    /// <summary>
    /// Pairs each statement row with the nearest-dated unclaimed ledger line with the
    /// same signed amount and a date within <paramref name="days"/>, so small lags are allowed.
    /// </summary>
    public static List<StatementMatch> Match(
        IReadOnlyList<StatementRow> statement,
        IReadOnlyList<ReconcilableLineDto> ledger,
        int days = 5)
    {
        // The used set holds claimed ledger line ids, so one ledger line can satisfy only one
        // statement row.
        var used = new HashSet<Guid>();
        var result = new List<StatementMatch>();
        // Earlier statement rows claim first, and the result list follows date order rather than
        // input order.
        foreach (var row in statement.OrderBy(r => r.Date))
        {
            var hit = ledger
                .Where(l => !used.Contains(l.JournalEntryLineId))
                .Where(l => (l.Debit - l.Credit) == row.Amount)
                .Where(l => Math.Abs((l.EntryDate.Date - row.Date).TotalDays) <= days)
                .OrderBy(l => Math.Abs((l.EntryDate.Date - row.Date).TotalDays))
                .FirstOrDefault();
            if (hit is not null) used.Add(hit.JournalEntryLineId);
            // Every statement row yields one entry, with a null id when no ledger line qualified.
            result.Add(new StatementMatch(row, hit?.JournalEntryLineId));
        }
        return result;
    }
}
