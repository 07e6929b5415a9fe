/*
 * Builds the audit statements (balance sheet, profit and loss, cost of sales) and lays a
 * hand-entered closing stock figure onto ledger nets. AuditReportAsync loads the company options
 * once, refuses a kind switched off in the features, fills in a missing start date and dispatches
 * on the kind. The balance sheet and profit and loss both go through LaidOutAsync, which takes
 * nets for this period and the same period a year earlier, adds the entered stock through
 * ApplyStock and evaluates the company's layout line by line. Account lookups read the shared
 * _accounts and _byId fields.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Lays out the financial reports from the company's ledger postings.
/// </summary>
public sealed partial class GetFinancialReportQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
    private const int DayBookLimit = 10000;

    private readonly IApplicationDbContext _context = context;
    private DateTime? _closedUntil;

    /// <summary>
    /// True for exactly the four kinds that AuditReportAsync dispatches on and AuditReportOff
    /// checks.
    /// </summary>
    public static bool IsAuditReport(FinancialReportKind kind)
        => kind is FinancialReportKind.StatementBalanceSheet or FinancialReportKind.StatementProfitAndLoss
            or FinancialReportKind.CostOfSalesStatement or FinancialReportKind.FixedAssetSchedule;

    /// Only the reports that take the entered closing stock.
    private static bool TakesEnteredStock(FinancialReportKind kind) => kind is
        FinancialReportKind.TrialBalance
        or FinancialReportKind.ProfitAndLoss or FinancialReportKind.BalanceSheet
        or FinancialReportKind.AccountSummary or FinancialReportKind.GroupSummary
        or FinancialReportKind.EquityStatement or FinancialReportKind.Ratios or FinancialReportKind.FundsFlow;

    /// Why an audit report is switched off in the company settings, or null when it can be laid out.
    public static string? AuditReportOff(FinancialReportKind kind, FeatureOptions f) => kind switch
    {
        FinancialReportKind.StatementBalanceSheet or FinancialReportKind.StatementProfitAndLoss
            => f.AuditStatements ? null : "Audited statements are off in Company Settings.",
        FinancialReportKind.CostOfSalesStatement
            => f.CostOfSalesStatement ? null : "The cost of sales statement is off in Company Settings.",
        FinancialReportKind.FixedAssetSchedule
            => f.AssetSchedule ? null : "The fixed asset schedule is off in Company Settings.",
        _ => null,
    };

    /// <summary>
    /// Callers should pass only kinds for which IsAuditReport is true, since the discard arm
    /// produces the fixed asset schedule.
    /// </summary>
    private async Task<Result<ReportTable>> AuditReportAsync(
        GetFinancialReportQuery request, Guid companyId, DateTime? from, DateTime to, CancellationToken ct)
    {
        var options = await CompanyOptions.LoadAsync(_context, companyId, ct);
        // A non-null message means the feature is off and becomes the failure; null lets the
        // report through.
        if (AuditReportOff(request.Kind, options.Features) is { } reason)
        {
            return Result.Failure<ReportTable>(reason);
        }

        // Without a start, the period is the year ending at to: a period ending 30 June starts the
        // previous 1 July, and one ending 29 February steps back to 28 February and then starts on
        // 1 March.
        var lastFrom = from ?? to.AddYears(-1).AddDays(1);
        return request.Kind switch
        {
            FinancialReportKind.StatementBalanceSheet => Result.Success(
                await LaidOutAsync(companyId, options, "BalanceSheet", lastFrom, to, ct)),
            FinancialReportKind.StatementProfitAndLoss => Result.Success(
                await LaidOutAsync(companyId, options, "ProfitAndLoss", lastFrom, to, ct)),
            FinancialReportKind.CostOfSalesStatement => Result.Success(
                await CostOfSalesAsync(companyId, options, lastFrom, to, ct)),
            _ => Result.Success(await FixedAssetScheduleAsync(companyId, lastFrom, to, ct))
        };
    }

    /// The account the entered stock figure is set against on the cost of sales side.
    private ChartOfAccount? EnteredStockAccount()
    {
        // Takes a non-group account with the first code, else any account (group or not) with the
        // second; null when neither exists.
        var cost = _accounts.FirstOrDefault(a => a.Code == "5101007" && !a.IsGroup)
                   ?? _accounts.FirstOrDefault(a => a.Code == "5101005");
        return cost;
    }

    /// The entered figure is a debit on the stock in trade and a credit on cost of sales.
    private void ApplyStock(Dictionary<Guid, decimal> nets, decimal adjustment)
    {
        // A zero figure returns early, so no zero entries are added to nets.
        if (adjustment == 0) return;

        var stock = _accounts.FirstOrDefault(a => a.Code == "1104001");
        var cost = EnteredStockAccount();
        // With either account absent, the adjustment is dropped without notice.
        if (stock is null || cost is null) return;

        // The two entries are equal and opposite, so the total of nets is unchanged: an adjustment
        // of 500 adds 500 to stock and takes 500 from the cost account.
        nets[stock.Id] = nets.GetValueOrDefault(stock.Id) + adjustment;
        nets[cost.Id] = nets.GetValueOrDefault(cost.Id) - adjustment;
    }

    /// Lays the entered closing stock onto the postings: the figure at the day before the period
    /// starts, and the change in it at the period's end. Returns the note that says so.
    private async Task<string?> AddEnteredStockAsync(
        List<Posting> postings, Guid companyId, DateTime? from, DateTime to, CancellationToken ct)
    {
        var options = await CompanyOptions.LoadAsync(_context, companyId, ct);
        // Returns no note and adds no postings when the feature is off or no figures are entered.
        if (!options.Features.ManualClosingStock || options.Statements.ClosingStock.Count == 0)
        {
            return null;
        }

        var inventory = _accounts.FirstOrDefault(a => a.Code == "1104001");
        var cost = EnteredStockAccount();
        if (inventory is null || cost is null)
        {
            return null;
        }

        // Passes each amount to Manual together with the postings list and the two accounts found
        // above.
        void Enter(DateTime date, decimal amount)
        {
            Manual(date, amount, postings, inventory, cost);
        }

        var atEnd = await StockAdjustmentAsync(companyId, options, to, ct);
        // With a start date, the figure in force the day before the period is posted on that day
        // and only the movement at to, so the running total at to still equals atEnd: 1,000 before
        // the start and 1,300 at the end post 1,000 and then 300.
        if (from is { } start)
        {
            var atStart = await StockAdjustmentAsync(companyId, options, start.AddDays(-1), ct);
            Enter(start.AddDays(-1), atStart);
            Enter(to, atEnd - atStart);
        }
        else
        {
            Enter(to, atEnd);
        }

        return EnteredStockNote(options, to);
    }

    private async Task<decimal> StockAdjustmentAsync(
        Guid companyId, CompanyOptions options, DateTime date, CancellationToken ct)
    {
        // Returns 0 when the feature is off, so callers can subtract two results without their own
        // check.
        if (!options.Features.ManualClosingStock || options.Statements.ClosingStock.Count == 0)
        {
            return 0;
        }

        var inventoryAccounts = await ClosingStocks.InventoryAccountIdsAsync(_context, companyId, ct);
        return await ClosingStocks.AdjustmentAsync(_context, companyId, options.Statements, inventoryAccounts, date, ct);
    }

    private async Task<Dictionary<Guid, decimal>> BalancesOnAsync(
        Guid companyId, CompanyOptions options, DateTime to, CancellationToken ct)
    {
        // A null start makes these cumulative nets up to to, which are balances as at that date,
        // with the entered stock in force then.
        var nets = await NetsAsync(companyId, null, to, false, ct);
        ApplyStock(nets, await StockAdjustmentAsync(companyId, options, to, ct));
        return nets;
    }

    private async Task<Dictionary<Guid, decimal>> ResultForAsync(
        Guid companyId, CompanyOptions options, DateTime from, DateTime to, CancellationToken ct)
    {
        // Period movements with leaveOutClosing set, plus only the change in entered stock across
        // the period: the figure at to less the figure the day before from.
        var nets = await NetsAsync(companyId, from, to, leaveOutClosing: true, ct);
        ApplyStock(nets, await StockAdjustmentAsync(companyId, options, to, ct)
            - await StockAdjustmentAsync(companyId, options, from.AddDays(-1), ct));
        return nets;
    }

    /// <summary>
    /// An id with no net counts as zero.
    /// </summary>
    private decimal SumOf(IEnumerable<Guid> ids, IReadOnlyDictionary<Guid, decimal> nets)
        => ids.Sum(id => nets.GetValueOrDefault(id));

    private static string YearHeading(DateTime date) => date.ToString("dd MMM yyyy");

    /// <summary>
    /// Both ends move back a year, so a 29 February end falls on 28 February.
    /// </summary>
    private static (DateTime From, DateTime To) YearBefore(DateTime from, DateTime to)
        => (from.AddYears(-1), to.AddYears(-1));

    /// <summary>
    /// Takes the first stored layout of the kind, else a built-in default; any kind other than
    /// "BalanceSheet" gets the profit and loss default.
    /// </summary>
    private static StatementLayout LayoutOf(CompanyOptions options, string kind)
        => options.Statements.Layouts.FirstOrDefault(l => l.Kind == kind)
           ?? (kind == "BalanceSheet" ? StatementDefaults.BalanceSheet() : StatementDefaults.ProfitAndLoss());

    /// <summary>
    /// Walks the lines in order, so a Sum line sees only keys already stored; a key that comes
    /// later, or none at all, reads as 0. Keys compare without regard to case.
    /// </summary>
    private Dictionary<string, decimal> LineValues(
        StatementLayout layout, IReadOnlyDictionary<Guid, decimal> nets, decimal profit)
    {
        var values = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < layout.Lines.Count; index++)
        {
            var line = layout.Lines[index];
            var value = 0m;
            if (line.Type == StatementLineType.Accounts)
            {
                // Accounts under the line's codes are summed, then signed and scaled: a sum of
                // 2,000 with Sign -1 and Percent 50 gives -1,000.
                value = SumOf(Under(StatementMath.Codes(line.Codes).ToArray()), nets) * line.Sign * line.Percent / 100;
                if (line.IncludesProfit)
                {
                    // The profit is added after scaling, so it is never signed or cut by the
                    // percent.
                    value += profit;
                }
            }
            else if (line.Type == StatementLineType.Sum)
            {
                // Each part pairs a key with a factor; the line is the sum of factor times the
                // earlier value. Heading and Blank lines store 0.
                value = StatementMath.Parts(line.Formula).Sum(p => p.Item2 * values.GetValueOrDefault(p.Item1));
            }

            // A repeated key overwrites the earlier value, so the later line wins.
            values[LineKey(line, index)] = value;
        }

        return values;
    }

    /// <summary>
    /// A blank key becomes "#" and the line's index, so every line has a key and LaidOutAsync can
    /// look its values up by the same rule.
    /// </summary>
    private static string LineKey(StatementLine line, int index)
        => string.IsNullOrWhiteSpace(line.Key) ? $"#{index}" : line.Key.Trim();

    /// A statement laid out from the company's layout, with this period and the one a year before.
    private async Task<ReportTable> LaidOutAsync(
        Guid companyId, CompanyOptions options, string kind, DateTime from, DateTime to, CancellationToken ct)
    {
        var layout = LayoutOf(options, kind);
        var isBalanceSheet = kind == "BalanceSheet";
        var (lastFrom, lastTo) = YearBefore(from, to);

        // The balance sheet uses balances as at to and a year before it; the profit and loss uses
        // each period's movements.
        var now = isBalanceSheet ? await BalancesOnAsync(companyId, options, to, ct) : await ResultForAsync(companyId, options, from, to, ct);
        var before = isBalanceSheet ? await BalancesOnAsync(companyId, options, lastTo, ct) : await ResultForAsync(companyId, options, lastFrom, lastTo, ct);

        // Only the balance sheet gets the profit, which a line with IncludesProfit carries into
        // equity; the profit and loss passes 0.
        var nowValues = LineValues(layout, now, isBalanceSheet ? ProfitIn(now) : 0);
        var beforeValues = LineValues(layout, before, isBalanceSheet ? ProfitIn(before) : 0);

        var rows = new List<ReportRow>();
        for (var index = 0; index < layout.Lines.Count; index++)
        {
            var line = layout.Lines[index];
            // A line that is not printed still has its value, so Sum lines that use it stay right.
            if (!line.Print)
            {
                continue;
            }

            var key = LineKey(line, index);
            switch (line.Type)
            {
                case StatementLineType.Heading:
                    // Level 1 maps to indent 0.
                    rows.Add(new(null, line.Caption, line.Level - 1, ReportRowStyle.Heading, new decimal?[] { null, null }));
                    break;
                case StatementLineType.Blank:
                    rows.Add(new(null, "", 0, ReportRowStyle.Normal, new decimal?[] { null, null }));
                    break;
                case StatementLineType.Sum:
                    // A Sum line is styled Total only when marked IsTotal and it has a caption;
                    // otherwise it is a Subtotal.
                    var style = line.IsTotal && line.Caption.Length > 0 ? ReportRowStyle.Total : ReportRowStyle.Subtotal;
                    rows.Add(new(line.NoteNo, line.Caption, line.Level - 1, style,
                        new decimal?[] { nowValues[key], beforeValues[key] }));
                    break;
                default:
                {
                    var value = nowValues[key];
                    rows.Add(new(line.NoteNo, line.Caption, line.Level - 1, ReportRowStyle.Normal,
                        new decimal?[] { value, beforeValues[key] }));
                    break;
                }
            }
        }

        // The signatories, under the statement.
        rows.Add(new(null, "", 0, ReportRowStyle.Normal, new decimal?[] { null, null }));
        // Both signatories share one heading row, separated by fixed spaces.
        rows.Add(new(null, options.Statements.SignatoryOne + "          " + options.Statements.SignatoryTwo,
            0, ReportRowStyle.Heading, new decimal?[] { null, null }));

        // An account under no line is left off a statement rather than guessed at, and one under
        // more than one line with a balance is named.
        var placed = new HashSet<Guid>();
        // placed gathers every account under any Accounts line; an account met again is named only
        // if it has a balance this period.
        var twice = new List<string>();
        foreach (var link in layout.Lines.Where(l => l.Type == StatementLineType.Accounts))
        {
            foreach (var id in Under(StatementMath.Codes(link.Codes).ToArray()))
            {
                if (!placed.Add(id) && now.GetValueOrDefault(id) != 0)
                {
                    twice.Add(_byId[id].Name);
                }
            }
        }

        // Runs after the loop because Missed reads placed, which must be complete first.
        var missed = _accounts.Where(Missed).Select(a => a.Code + " " + a.Name).ToList();

        var notes = new List<string>();
        if (missed.Count > 0)
        {
            // At most six are named, then a count: nine missed accounts list six and add " and 3
            // more".
            notes.Add("Not on this layout: " + string.Join(", ", missed.Take(6))
                      + (missed.Count > 6 ? $" and {missed.Count - 6} more" : "") + ".");
        }

        if (twice.Count > 0)
        {
            // Distinct keeps an account found three times from being named twice.
            notes.Add("On this layout twice: " + string.Join(", ", twice.Distinct().Take(6)) + ".");
        }

        // Checked only when the layout has both keys; a gap of any size is reported.
        if (isBalanceSheet && nowValues.TryGetValue("total_assets", out var assets)
            && nowValues.TryGetValue("total_equity_liabilities", out var side) && assets != side)
        {
            notes.Add($"Total assets and total equity and liabilities differ by {Math.Abs(assets - side):N2}.");
        }

        var note = isBalanceSheet ? EnteredStockNote(options, to) : null;
        // Warnings take the footer when there are any; otherwise the balance sheet shows the
        // entered stock note and the profit and loss shows nothing.
        var footer = notes.Count > 0 ? string.Join(" ", notes) : note;
        return new(
            isBalanceSheet ? FinancialReportKind.StatementBalanceSheet : FinancialReportKind.StatementProfitAndLoss,
            layout.Title,
            isBalanceSheet ? $"As at {to:dd MMMM yyyy}" : $"For the period ended {to:dd MMMM yyyy}",
            [YearHeading(to), YearHeading(lastTo)],
            rows, footer, notes.Count == 0);

        bool OnProfitAndLoss(ChartOfAccount account)
            => account.AccountType is AccountType.Income or AccountType.Expense;

        // Negates the income and expense nets: nets of -5,000 on income and 3,000 on expenses give
        // a profit of 2,000.
        decimal ProfitIn(IReadOnlyDictionary<Guid, decimal> nets)
            => -_accounts.Where(OnProfitAndLoss).Sum(a => nets.GetValueOrDefault(a.Id));

        // A non-group account belongs on this statement when its side matches: income and expense
        // on the profit and loss, all others on the balance sheet. It is listed only when unplaced
        // and non-zero in either year.
        bool Missed(ChartOfAccount account)
            => !account.IsGroup
               && OnProfitAndLoss(account) != isBalanceSheet
               && !placed.Contains(account.Id)
               && (now.GetValueOrDefault(account.Id) != 0 || before.GetValueOrDefault(account.Id) != 0);
    }

    private static string? EnteredStockNote(CompanyOptions options, DateTime to)
    {
        // Gives the entered figure in force at to, or null when the feature is off or none
        // applies.
        var closing = options.Features.ManualClosingStock ? ClosingStocks.InForce(options.Statements, to) : null;
        return closing is null
            ? null
            : $"Stock in trade is the {closing.Amount:N2} entered by hand for {closing.Month:MMMM yyyy}, not the books' figure.";
    }

    private async Task<ReportTable> CostOfSalesAsync(
        Guid companyId, CompanyOptions options, DateTime from, DateTime to, CancellationToken ct)
    {
        var (lastFrom, lastTo) = YearBefore(from, to);
        var now = await CostOfSalesFiguresAsync(companyId, options, from, to, ct);
        var before = await CostOfSalesFiguresAsync(companyId, options, lastFrom, lastTo, ct);

        var rows = new List<ReportRow>();
        void Add(string caption, decimal thisYear, decimal lastYear, ReportRowStyle style = ReportRowStyle.Normal, int level = 1)
            => rows.Add(new(null, caption, level, style, new decimal?[] { thisYear, lastYear }));

        Add("Opening stock", now.Opening, before.Opening);
        Add("Purchases", now.Purchases, before.Purchases);
        // The other movements row appears only when either year has one.
        if (now.OtherStock != 0 || before.OtherStock != 0)
        {
            Add("Other stock movements", now.OtherStock, before.OtherStock);
        }

        // The union shows an account found in only one year, with 0 for the other; rows follow the
        // account code in ordinal order.
        foreach (var account in now.Direct.Keys.Union(before.Direct.Keys).OrderBy(a => a.Code, StringComparer.Ordinal))
        {
            Add(account.Name, now.Direct.GetValueOrDefault(account), before.Direct.GetValueOrDefault(account));
        }

        // Everything brought into cost before closing stock is taken off.
        var pickedUp = now.Opening + now.Purchases + now.OtherStock + now.Direct.Values.Sum();
        var pickedUpBefore = before.Opening + before.Purchases + before.OtherStock + before.Direct.Values.Sum();
        Add("", pickedUp, pickedUpBefore, ReportRowStyle.Subtotal);
        // Closing stock is shown negative because it is deducted.
        Add("Less: closing stock", -now.Closing, -before.Closing);
        Add("Cost of sales", pickedUp - now.Closing, pickedUpBefore - before.Closing, ReportRowStyle.Total, 0);

        // Only this year is checked against the figure from the profit and loss side: 10,000
        // picked up less 2,500 closing gives 7,500, and a stated 7,400 yields a difference of
        // 100.00.
        var agrees = pickedUp - now.Closing == now.CostOfSales;
        return new(
            FinancialReportKind.CostOfSalesStatement,
            "Cost of Sales Statement",
            $"For the period ended {to:dd MMMM yyyy}",
            [YearHeading(to), YearHeading(lastTo)],
            rows,
            agrees
                ? "Agrees with cost of sales on the profit and loss account."
                : $"Differs from the profit and loss account by {Math.Abs(pickedUp - now.Closing - now.CostOfSales):N2}.",
            agrees);
    }
}
