using Microsoft.EntityFrameworkCore;
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Builds a Profit &amp; Loss or Balance Sheet. — **compare** puts several periods side by side, **percent-of** adds a % column, and **total** a totals column (all in <see cref="ReportOptions"/>).
/// </summary>
public sealed partial class GetFinancialReportQueryHandler
    : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
    private async Task<Result<ReportTable>> CompareAsync(ReportOptions options, GetFinancialReportQuery request, Guid companyId, CancellationToken ct)
    {
        // Each per-period run gets compare and percent switched off, so it builds one plain
        // single-period table.
        var singleOptions = options with { Compare = CompareMode.None, CompareFrom = null, CompareTo = null, PercentOfTotal = false };
        var to = request.To.Date;
        var pair = CompareModes.IsPair(options.Compare);

        // 1) — the periods to compare, each chosen as a (label, from, to).
        var periods = new List<(string Label, DateTime? From, DateTime To)>();
        switch (options.Compare)
        {
            case CompareMode.LastYear:
                periods.Add(("This period", request.From, to));
                // AddYears keeps the month and clamps the day, so a period ending 29 Feb 2024
                // compares with one ending 28 Feb 2023.
                periods.Add(("A year before", request.From?.AddYears(-1), to.AddYears(-1)));
                break;

            case CompareMode.PreviousPeriod:
            {
                // a bit of maths to move the period back by its own length.
                var start = request.From?.Date ?? new DateTime(to.Year, to.Month, 1);
                // The length counts both ends. 1–31 Mar 2023 is 31 days, so the period before is
                // 29 Jan–28 Feb.
                var days = (to - start).Days + 1;
                periods.Add(("This period", request.From, to));
                periods.Add(("Period before", request.From is null ? null : start.AddDays(-days), start.AddDays(-1)));
                break;
            }

            case CompareMode.YearToDate:
            {
                var yearStart = (await AccountingPeriod.CurrentAsync(_context, companyId, to, ct)).Item1;
                // a year that starts after the 'to' date falls back to the first of January.
                if (yearStart > to)
                {
                    yearStart = new DateTime(to.Year, 1, 1);
                }
                periods.Add(("Year to date", yearStart, to));
                periods.Add(("Same time last year", yearStart.AddYears(-1), to.AddYears(-1)));
                break;
            }

            case CompareMode.Custom:
                // — the other period needs its end date (and optionally its start, e.g. the other quarter).
                if (options.CompareTo is not { } otherTo)
                {
                    return Result.Failure<ReportTable>("Choose the other period's 'to' date to compare with.");
                }

                if (options.CompareFrom is { } otherFrom && otherFrom.Date > otherTo.Date)
                {
                    return Result.Failure<ReportTable>("The other period's 'from' date is after its 'to' date.");
                }

                periods.Add(("This period", request.From, to));
                periods.Add(("Other period", options.CompareFrom?.Date, otherTo.Date));
                break;

            case CompareMode.Monthly:
            {
                // — each single month for the last twelve (or from the chosen 'from').
                var first = request.From?.Date ?? to.AddMonths(-11);
                // The month count is held between 1 and 24. A 'from' of 15 Jan with 'to' 20 Mar
                // gives 3 months. A 'from' after 'to' still gives one month.
                var count = Math.Clamp((to.Year - first.Year) * 12 + to.Month - first.Month + 1, 1, 24);
                for (var offset = count - 1; offset >= 0; offset--)
                {
                    var monthStart = new DateTime(to.Year, to.Month, 1).AddMonths(-offset);
                    // the first month begins at the request's 'from' when that is later than the month's start.
                    var from = offset == count - 1 && request.From is { } cap && cap > monthStart ? cap.Date : monthStart;
                    // The newest month ends on the 'to' date, not at month end.
                    var monthEnd = offset == 0 ? to : monthStart.AddMonths(1).AddDays(-1);
                    periods.Add((monthStart.ToString("MMM yy", System.Globalization.CultureInfo.InvariantCulture), from, monthEnd));
                }
                break;
            }

            case CompareMode.ThreeMonths:
                AddRolling(3);
                break;

            case CompareMode.TwelveMonths:
                AddRolling(12);
                break;

            case CompareMode.Quarterly:
            {
                // the four calendar quarters that end on the 'to' date.
                var currentQuarterStart = new DateTime(to.Year, ((to.Month - 1) / 3) * 3 + 1, 1);
                for (var offset = 3; offset >= 0; offset--)
                {
                    var start = currentQuarterStart.AddMonths(-3 * offset);
                    var end = offset == 0 ? to : start.AddMonths(3).AddDays(-1);
                    periods.Add(($"Q{(start.Month - 1) / 3 + 1} {start:yy}", start, end));
                }
                break;
            }

            case CompareMode.ThreeYears:
                for (var offset = 2; offset >= 0; offset--)
                {
                    var end = to.AddYears(-offset);
                    // Each year is the twelve months up to its end. 'Year to 15 Mar 24' runs from
                    // 16 Mar 23.
                    periods.Add(($"Year to {end:dd MMM yy}", end.AddYears(-1).AddDays(1), end));
                }
                break;

            // Any other mode shows six rolling months.
            default:
                AddRolling(6);
                break;
        }

        // 2) — each period's rows.
        var tables = new List<ReportTable>();
        foreach (var (_, from, periodTo) in periods)
        {
            // Periods run one after another on the same context. The first failure is returned as
            // is.
            var table = await new GetFinancialReportQueryHandler(_context).Handle(request with { From = from, To = periodTo, Options = singleOptions }, ct);
            if (table.IsFailure)
            {
                return table;
            }
            tables.Add(table.Value);
        }

        // 3) — the union of every period’s rows, in the latest table’s order with the lines that only an older one has slotted back where they came from.
        var orderedKeys = new List<string>();
        var rowsByKey = new Dictionary<string, ReportRow>();
        // The first table walked sets the order. A new row from a later table goes straight after
        // the row that came before it in its own table, or at the top if it was that table's first
        // row.
        foreach (var table in ((IEnumerable<ReportTable>)tables).Reverse())
        {
            string? previousKey = null;
            foreach (var row in table.Rows)
            {
                // Rows match across periods by unit and label only, so a renamed line shows as two
                // rows.
                var key = RowKey(row);
                if (!rowsByKey.ContainsKey(key))
                {
                    rowsByKey[key] = row;
                    var insertAt = previousKey is null ? 0 : orderedKeys.IndexOf(previousKey) + 1;
                    orderedKeys.Insert(Math.Clamp(insertAt, 0, orderedKeys.Count), key);
                }
                previousKey = key;
            }
        }

        // — carry the latest table's DrCrColumns forward — without this the SmartGrid, which keys field types off the column names, types every amount as a string.
        var debitCreditColumns = tables[0].DrCrColumns is { Count: > 0 }
            || (tables[0].Columns.Count >= 2 && tables[0].Columns[^1].StartsWith("Credit", StringComparison.OrdinalIgnoreCase));

        // Where a table repeats a key, only its first row's amount counts, as with rowsByKey.
        var values = tables
            .Select(t => t.Rows.GroupBy(RowKey).ToDictionary(g => g.Key, g => RowAmount(t, g.First())))
            .ToList();
        // A pair measures against table 0, this period. A series measures against the newest, last
        // table.
        var last = pair ? 0 : tables.Count - 1;

        // — the row the 'percent of' column measures against — total assets (balance sheet) or revenue (P&L).
        decimal? baseTotal = null;
        string? baseLabel = null;
        if (options.PercentOfTotal)
        {
            string[] words = request.Kind == FinancialReportKind.BalanceSheet
                ? ["total assets"]
                : ["revenue", "sales", "income"];
            // The base row is the first subtotal or total whose label holds one of the words, e.g.
            // "Total income". A missing or zero amount drops the '% of' column.
            var baseRow = tables[last].Rows.FirstOrDefault(r => r.Style is ReportRowStyle.Subtotal or ReportRowStyle.Total
                && words.Any(w => r.Label.Contains(w, StringComparison.OrdinalIgnoreCase)));
            if (baseRow is not null)
            {
                var baseAmount = RowAmount(tables[last], baseRow);
                if (baseAmount is { } tv && tv != 0)
                {
                    baseTotal = Math.Abs(tv);
                    baseLabel = baseRow.Label;
                }
            }
        }

        // — the trailing total column sums the figures in the columns shown.
        var addTotal = options.PeriodTotal && !pair && request.Kind == FinancialReportKind.ProfitAndLoss;

        var rows = orderedKeys.Select(BuildRow).ToList();

        // The columns follow the order of each row's values: the periods, then Change and Change %
        // for a pair.
        var columns = periods.Select(ColumnLabel).ToList();
        if (pair)
        {
            columns.Add("Change");
            columns.Add("Change %");
        }
        if (addTotal)
        {
            columns.Add("Total");
        }
        if (baseTotal.HasValue)
        {
            columns.Add($"% of {baseLabel}");
        }

        var latest = tables[last];
        var comparisonLabel = options.Compare switch
        {
            CompareMode.LastYear => "This period and a year before",
            CompareMode.PreviousPeriod => "This period and the one before",
            CompareMode.YearToDate => "Year to date and the same time last year",
            CompareMode.Custom => "This period and the other one chosen",
            CompareMode.Monthly => "Month by month",
            CompareMode.ThreeMonths => "Last 3 months",
            CompareMode.TwelveMonths => "Last 12 months",
            CompareMode.Quarterly => "Last 4 quarters",
            CompareMode.ThreeYears => "Last 3 years",
            _ => "Last six months",
        };

        // — every figure cell as an amount — so the grid right-aligns and two-decimals the whole stack, labels and comparisons and all.
        var drCrColumns = debitCreditColumns
            ? Enumerable.Range(0, periods.Count + (pair ? 1 : 0)).ToList()
            : null;

        ReportRow BuildRow(string key)
        {
            var row = rowsByKey[key];
            var series = values.Select(v => v.TryGetValue(key, out var value) ? value : (decimal?)null).ToList();
            // what the period moved — signed, a cost that fell reading positive (`CostImpact`) — then the percent.
            var change = CostImpact(row) * (series[0] - series[^1]);
            // Change % divides by the size of the earlier figure, so its sign follows the change.
            // An earlier 200 and a change of 50 give 25. It stays null when the earlier figure is
            // zero or missing.
            var percent = series[^1] is { } earlier && earlier != 0 && change is { } moved
                ? (decimal?)(100 * moved / Math.Abs(earlier))
                : null;
            // The total sums the non-null period figures. The '% of' figure keeps its sign: cost
            // 250 against revenue 1,000 gives 25, and a negative row reads negative.
            return new(row.Label,
                pair ? [.. series, change, percent] : series,
                row.Style,
                row.Unit,
                addTotal && row.Style is not ReportRowStyle.Heading ? series.Sum() : null,
                baseTotal is { } b && row.Style is not ReportRowStyle.Heading ? series[last] / b * 100 : null,
                Snapshot: row.Snapshot);
        }

        // A period with no start, or one that starts and ends on the same day, is labelled by its
        // end date alone.
        string ColumnLabel((string Label, DateTime? From, DateTime To) period, int index) =>
            period.From is { } f && f.Date != period.To.Date
                ? $"{f:dd MMM yy}–{period.To:dd MMM yy}".Replace("–", " – ")
                : $"{period.To:dd MMM yy}";

        decimal? RowAmount(ReportTable table, ReportRow row)
        {
            // This reads the last column named Amount…. If there is none, or the row has no value,
            // the amount is null.
            var column = row.Value is null ? -1 : table.Columns.ToList().IndexOf(table.Columns.LastOrDefault(c => c.StartsWith("Amount", StringComparison.OrdinalIgnoreCase)) ?? "Amount");
            return column < 0 ? null : row.Column(column);
        }

        return Result.Success(new ReportTable(request.Kind, latest.Title + " — compared", comparisonLabel, columns, rows, latest.Note, latest.IsBalanced, drCrColumns));

        static string RowKey(ReportRow row) => (row.Unit, row.Label) switch
        {
            ("", var label) => "|" + label,
            (var unit, var label) => unit + "|" + label,
        };

        void AddRolling(int months)
        {
            for (var offset = months - 1; offset >= 0; offset--)
            {
                // This takes whole calendar months up to the 'to' month and ignores the request's
                // 'from'. With 3 months and 'to' 20 Mar 24, the periods are Jan, Feb and 1–20 Mar.
                var monthStart = new DateTime(to.Year, to.Month, 1).AddMonths(-offset);
                periods.Add((monthStart.ToString("MMM yy", System.Globalization.CultureInfo.InvariantCulture), monthStart, offset == 0 ? to : monthStart.AddMonths(1).AddDays(-1)));
            }
        }
    }
}
