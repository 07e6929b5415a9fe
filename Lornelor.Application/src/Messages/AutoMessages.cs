using System.Globalization;
using System.Text;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Accounting;
using MediatR;

namespace Lornelor.Application.Features.Messages;

/// <summary>
/// A report the user may schedule by email, on a monthly or weekly cadence.
/// </summary>
public sealed record ScheduledReport
{
    public FinancialReportKind Report { get; init; }

    public MessageSchedule Every { get; init; } = MessageSchedule.Monthly;

    public string To { get; init; } = string.Empty;
}

/// <summary>
/// The auto-messages and reminders the user can switch on.
/// </summary>
public sealed record AutoMessageOptions
{
    public const int MaxReports = 10;

    public bool PaymentReminders { get; init; }
    public int RemindDaysBefore { get; init; } = 3;
    public int RemindDaysAfter { get; init; } = 3;
    public int RemindEveryDays { get; init; } = 7;
    public string OverdueNote { get; init; } = string.Empty;

    public MessageSchedule Statements { get; init; } = MessageSchedule.Off;

    public bool PaymentMessages { get; init; }
    public bool Alerts { get; init; }

    /// <summary>The selected reports with who receives each and how often they are sent.</summary>
    public List<ScheduledReport>? ScheduledReports { get; init; }

    /// <summary>
    /// An empty report list counts as off.
    /// </summary>
    public bool AnyOn
        => PaymentReminders || Statements != MessageSchedule.Off || PaymentMessages || Alerts
           || (ScheduledReports?.Count ?? 0) > 0;

    /// <summary>Why the options can't be saved, or null when they can.</summary>
    public string? Problem()
    {
        if (RemindDaysBefore is < 0 or > 90 || RemindDaysAfter is < 0 or > 90
            || RemindEveryDays is < 0 or > 90)
            return "Reminder days must be from 0 to 90.";
        if (OverdueNote?.Length > 300) return "The overdue note is too long (300 characters at most).";
        // The count is checked before the loop, so the first invalid report is reported only when
        // the list is within the limit.
        if (ScheduledReports?.Count > MaxReports) return $"Up to {MaxReports} scheduled reports.";
        foreach (var r in ScheduledReports ?? [])
        {
            if (!ReportsAllowed.Contains(r.Report))
                return $"{r.Report} can't be emailed on a schedule.";
            if (r.Every == MessageSchedule.Off) return "Choose weekly or monthly for each scheduled report.";
            var to = r.To?.Trim() ?? string.Empty;
            // Spaces and commas are refused so that only one address is entered, never a list.
            if (to.Length is 0 or > 200 || !to.Contains('@') || to.Contains(' ') || to.Contains(','))
                return "Each scheduled report needs one email address to go to.";
        }
        return null;
    }

    /// <summary>
    /// The reports a schedule can send.
    /// </summary>
    public static IReadOnlyList<FinancialReportKind> ReportsAllowed { get; } =
    [
        FinancialReportKind.TrialBalance, FinancialReportKind.ProfitAndLoss,
        FinancialReportKind.BalanceSheet, FinancialReportKind.CashFlow,
        FinancialReportKind.AccountSummary, FinancialReportKind.DayBook,
        FinancialReportKind.CashBook, FinancialReportKind.BankBook,
        FinancialReportKind.TaxSummary, FinancialReportKind.GroupSummary,
        FinancialReportKind.StockSummary, FinancialReportKind.InventorySummary,
        FinancialReportKind.EquityStatement, FinancialReportKind.Ratios,
        FinancialReportKind.FundsFlow, FinancialReportKind.PriceList,
    ];
}

/// <summary>
/// Scheduling rules and report formatting for the automatic messages.
/// </summary>
public static class AutoMessages
{
    public const string LastDailyKey = "Messages.LastDaily";

    public const string WatermarkKey = "Messages.Watermark";

    public const string LastResultKey = "Messages.LastResult";

    /// <summary>Is today the day this cadence runs? Monday for weekly, the first for monthly.</summary>
    public static bool IsDue(MessageSchedule every, DateTime day) => every switch
    {
        MessageSchedule.Weekly => day.DayOfWeek == DayOfWeek.Monday,
        MessageSchedule.Monthly => day.Day == 1,
        _ => false,
    };

    /// <summary>
    /// The period a statement built on a given day covers.
    ///
    /// For weekly it is the seven days before the day; otherwise it is the whole of the
    /// month before the day's month — in both cases a period that has already ended.
    /// </summary>
    public static (DateTime From, DateTime To) PeriodFor(MessageSchedule every, DateTime day)
    {
        // Run on a Monday, this covers the previous Monday through Sunday.
        if (every == MessageSchedule.Weekly)
            return (day.AddDays(-7), day.AddDays(-1));
        // Run on the first of a month, this gives the previous month from its first day to its
        // last.
        var first = new DateTime(day.Year, day.Month, 1);
        return (first.AddMonths(-1), first.AddDays(-1));
    }

    /// <summary>
    /// Whether a reminder falls due on a bill whose due date is <paramref name="daysLate"/>
    /// from today — negative before it falls due, positive once it has.
    /// </summary>
    public static bool RemindsOn(AutoMessageOptions o, int daysLate)
    {
        // Before the due date only one reminder goes out, exactly RemindDaysBefore days ahead;
        // zero turns it off.
        if (daysLate < 0) return o.RemindDaysBefore > 0 && -daysLate == o.RemindDaysBefore;
        // A bill due today (daysLate 0) never gets a reminder here, and zero for RemindDaysAfter
        // turns off all reminders after the due date.
        if (o.RemindDaysAfter <= 0 || daysLate < o.RemindDaysAfter) return false;
        var past = daysLate - o.RemindDaysAfter;
        // With after 3 and every 7, reminders fall on days 3, 10, 17 and so on; with every 0 only
        // day 3.
        return past == 0 || (o.RemindEveryDays > 0 && past % o.RemindEveryDays == 0);
    }

    /// <summary>A report as CSV, for an attachment that opens in a spreadsheet.</summary>
    public static string Csv(ReportTable table)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Cell(table.Title));
        sb.AppendLine(Cell(table.Period));
        sb.AppendLine(string.Join(",", new[] { "Code", "Name" }.Concat(table.Columns).Select(Cell)));
        foreach (var row in table.Rows)
            sb.AppendLine(string.Join(",",
                new[] { Cell(row.Code), Cell(row.Label) }
                    .Concat(table.Columns.Select((_, i) =>
                        i < row.Values.Count && row.Values[i] is { } v
                            ? v.ToString("0.00", CultureInfo.InvariantCulture) : string.Empty))));
        if (!string.IsNullOrWhiteSpace(table.Note)) sb.AppendLine(Cell(table.Note));
        return sb.ToString();
    }

    public static bool LooksLikeEmail(string address)
        => !string.IsNullOrWhiteSpace(address) && address.Contains('@');

    /// <summary>
    /// The value as a CSV cell.
    ///
    /// Cells that begin with <c>= + - @</c> make spreadsheets run the rest as a formula on
    /// open, so such text is prefixed with an apostrophe.
    /// </summary>
    internal static string Cell(string? text)
    {
        var s = text ?? string.Empty;
        // A leading minus is prefixed too, so a text cell holding a negative number opens as text
        // rather than as a number.
        if (s.Length > 0 && s[0] is '=' or '+' or '-' or '@') s = "'" + s;
        // Quoting runs after the apostrophe is added, and embedded quotes are doubled, so a comma
        // or line break stays inside one cell.
        return s.IndexOfAny([',', '"', '\n', '\r']) >= 0
            ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

}

/// <summary>
/// Runs the day's automatic messages.
/// </summary>
/// <param name="Daily">True for the daily run; false when someone runs it by hand.</param>
/// <param name="Today">The day to run for, when not the current one.</param>
public sealed record RunAutoMessagesCommand(
    bool Daily, DateTime? Today = null) : IRequest<Result<int>>;
