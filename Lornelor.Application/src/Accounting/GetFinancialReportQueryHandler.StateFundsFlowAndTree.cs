/*
 * Part of a financial report handler that checks whether the caller's role may open a report,
 * builds a funds flow statement from postings, and writes account trees as report rows. Per-report
 * state sits in mutable fields: the accounts, an id index, a children lookup, options, party
 * ledgers, balance sides and extra trailing rows. These fields must be filled before Roots, Kids,
 * Tree or FundsFlow are used. Tree walks the chart recursively, using Total and HasMovement on
 * debit-minus-credit nets from Nets to decide what each node shows. FundsFlow nets period
 * postings, then splits them into profit, long-term accounts and working-capital accounts.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Parties;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

public sealed partial class GetFinancialReportQueryHandler
    : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
    private List<ChartOfAccount> _accounts = [];
    private Dictionary<Guid, ChartOfAccount> _byId = [];
    /// <summary>
    /// Kids looks up a parent's id here, so entries are grouped by parent id; a missing key yields
    /// an empty sequence.
    /// </summary>
    private ILookup<Guid, ChartOfAccount> _children = Array.Empty<ChartOfAccount>().ToLookup(a => a.Id);
    private ReportOptions _options = new(TrialBalanceMode.Closing, MaxLevel: null, true, CompareMode.None);
    private Dictionary<Guid, IReadOnlyList<PartyLedger>> _partyLedgers = new();
    /// <summary>
    /// Balance side per account id, attached to that account's row in Tree when present.
    /// </summary>
    private readonly Dictionary<Guid, PartyBalanceSide> _sides = [];
    /// <summary>
    /// Per account id, a balance and a factory for a row that Tree emits after the account's whole
    /// subtree, only when the balance is non-zero.
    /// </summary>
    private readonly Dictionary<Guid, (decimal Balance, Func<int, decimal, ReportRow> Make)> _rowsAfter = [];

    // Turns away a role that may not have this report.
    private static string? Refused(GetFinancialReportQuery request)
    {
        var limits = Auth.Roles.RoleLimitsAccessor.Limits;
        // No limits for the role means nothing is refused.
        if (limits is null) return null;

        switch (request.Kind)
        {
            case FinancialReportKind.PartyStatement:
            {
                // Supplier statements are checked against supplier limits; any other party kind
                // uses customer limits.
                var party = request.PartyKind == PartyKind.Supplier ? limits.Suppliers : limits.Customers;
                if (request.PartyId is { } id && !party.Allows(id)) return "Your role doesn't see this customer or supplier.";
                // A null report list allows every report; otherwise the statement must be listed
                // by name.
                return limits.Reports is null || limits.Reports.Contains(nameof(FinancialReportKind.PartyStatement))
                    ? null : "Your role can't open customer and supplier statements.";
            }
            case FinancialReportKind.Entry:
            case FinancialReportKind.GroupSummary:
                // Roles limited to certain parties are refused outright, since these reports
                // expose all parties.
                if (limits.LimitsParties)
                    return "Entries in the books show every customer's and supplier's amounts, so your role can't open them.";
                return Auth.Roles.RoleLimits.CompanyBooks.Any(limits.AllowsReport) ? null : "Your role can't open the company's books.";
            case FinancialReportKind.InventoryMethodReview:
                // The method review is gated by the inventory summary's permission and label.
                return limits.Refuses(nameof(FinancialReportKind.InventorySummary), "Inventory Valuation");
            default:
            {
                var key = request.Kind.ToString();
                // The label shown in the refusal falls back to the kind's name when none is found.
                var report = Company.ReportSwitches.All.FirstOrDefault(r => r.Code == key).Label ?? key;
                return limits.Refuses(key, report);
            }
        }
    }

    private static string AsOn(DateTime to) => $"As on {to:dd MMM yyyy}";
    /// <summary>
    /// Without a start date the range reads "Up to" the end date.
    /// </summary>
    private static string Between(DateTime? from, DateTime to) => from is { } f ? $"From {f:dd MMM yyyy} to {to:dd MMM yyyy}" : $"Up to {to:dd MMM yyyy}";

    private ReportTable FundsFlow(List<Posting> postings, DateTime? from, DateTime to)
    {
        // Closing entries are left out so that transfers out of profit accounts do not cancel the
        // period's profit.
        var inPeriod = postings.Where(p => InPeriod(p, from, to) && !IsClosing(p.Type)).ToList();
        var moved = Nets(inPeriod);
        var profitAccounts = _accounts.Where(a => IsProfitAndLoss(a.AccountType)).Select(a => a.Id).ToHashSet();
        var current = Under(["11", "21"]);
        // Nets are debit minus credit, so credit-heavy income gives a negative sum; negating it
        // makes profit positive, e.g. sales credited 100 gives a net of -100 and a profit of 100.
        var profit = -profitAccounts.Sum(id => moved.GetValueOrDefault(id));
        // Long-term accounts: everything not in profit and loss or working capital that moved, in
        // ordinal code order. Indexing moved below is safe because only non-zero entries pass this
        // filter.
        var others = _accounts
            .Where(a => !profitAccounts.Contains(a.Id) && !current.Contains(a.Id) && moved.GetValueOrDefault(a.Id) != 0m)
            .OrderBy(a => a.Code, StringComparer.Ordinal)
            .ToList();

        ReportRow Line(ChartOfAccount a, decimal amount) =>
            new ReportRow(a.Code, a.Name, 1, ReportRowStyle.Normal, [amount], a.Id, null, null, null, true, null, null, null, null, null);
        ReportRow Row(string name, int level, ReportRowStyle style, decimal? amount) =>
            new ReportRow(null, name, level, style, [amount], null, null, null, null, false, null, null, null, null, null);

        var rows = new List<ReportRow> { Row("Where funds came from", 0, ReportRowStyle.Heading, null) };
        decimal fundsIn = 0m;
        if (profit > 0m)
        {
            rows.Add(Row("Net profit of the period", 1, ReportRowStyle.Normal, profit));
            fundsIn += profit;
        }
        // A net credit on a long-term account, such as new capital or a loan, is a source and is
        // shown as a positive amount.
        foreach (var a in others.Where(a => moved[a.Id] < 0m))
        {
            rows.Add(Line(a, -moved[a.Id]));
            fundsIn -= moved[a.Id];
        }
        rows.Add(Row("Total funds in", 0, ReportRowStyle.Subtotal, fundsIn));

        rows.Add(Row("Where funds went", 0, ReportRowStyle.Heading, null));
        decimal fundsOut = 0m;
        if (profit < 0m)
        {
            rows.Add(Row("Net loss of the period", 1, ReportRowStyle.Normal, -profit));
            fundsOut -= profit;
        }
        // A net debit, such as buying a fixed asset, is a use of funds.
        foreach (var a in others.Where(a => moved[a.Id] > 0m))
        {
            rows.Add(Line(a, moved[a.Id]));
            fundsOut += moved[a.Id];
        }
        rows.Add(Row("Total funds out", 0, ReportRowStyle.Subtotal, fundsOut));

        // Equals profit minus the sum of long-term nets, whether profit is positive or negative.
        var change = fundsIn - fundsOut;
        rows.Add(Row(change >= 0m ? "Increase in working capital" : "Decrease in working capital", 0, ReportRowStyle.Total, change));

        rows.Add(Row("The change in working capital", 0, ReportRowStyle.Heading, null));
        decimal workingCapital = 0m;
        // Working-capital accounts keep the debit-minus-credit sign, so a debit rise in cash adds
        // and a credit rise in creditors subtracts.
        foreach (var a in _accounts.Where(a => current.Contains(a.Id) && moved.GetValueOrDefault(a.Id) != 0m).OrderBy(a => a.Code, StringComparer.Ordinal))
        {
            rows.Add(Line(a, moved[a.Id]));
            workingCapital += moved[a.Id];
        }
        rows.Add(Row("Change in current assets less current liabilities", 0, ReportRowStyle.Total, workingCapital));

        // Balanced postings sum to zero, so working capital equals profit minus long-term nets,
        // which is the change. Cash debited 100 against sales of 100 gives 100 on both sides. A
        // tolerance of 0.05 absorbs rounding.
        var balanced = Math.Abs(change - workingCapital) < 0.05m;
        return new ReportTable(FinancialReportKind.FundsFlow, "Funds Flow Statement", Between(from, to), ["Amount"], rows,
            "Funds are long-term money: capital, loans, fixed assets and profit. What is left over moves working capital (stock, debtors, cash, creditors); there, a positive amount adds to working capital and a negative one takes from it.",
            balanced, null, null, null);
    }

    private static bool InPeriod(Posting p, DateTime? from, DateTime to) =>
        (from is not { } f || p.Date >= f) && p.Date <= to;

    /// <summary>
    /// Only meaningful with a start date: earlier postings, or opening entries up to the end date,
    /// count toward the starting balance.
    /// </summary>
    private static bool AtStart(Posting p, DateTime? from, DateTime to) =>
        from is { } f && (p.Date < f || p.Type == JournalEntryType.Opening && p.Date <= to);

    /// <summary>
    /// With a start date, opening entries are excluded from movement because AtStart already counts
    /// them.
    /// </summary>
    private static bool Moved(Posting p, DateTime? from, DateTime to) =>
        InPeriod(p, from, to) && (from is null || p.Type != JournalEntryType.Opening);

    private static bool IsProfitAndLoss(AccountType t) =>
        t is AccountType.Revenue or AccountType.Expense or AccountType.OtherIncome or AccountType.OtherExpense;

    /// <summary>
    /// An account whose parent is missing from the index is treated as a root rather than dropped.
    /// </summary>
    private IEnumerable<ChartOfAccount> Roots(Func<ChartOfAccount, bool> where) =>
        _accounts.Where(a => !(a.ParentAccountId is { } p && _byId.ContainsKey(p)) && where(a))
            .OrderBy(a => a.Code, StringComparer.Ordinal);

    private IEnumerable<ChartOfAccount> Kids(ChartOfAccount a) =>
        _children[a.Id].OrderBy(c => c.Code, StringComparer.Ordinal);

    /// <summary>
    /// Depth 0 is the root; a null MaxLevel shows every depth.
    /// </summary>
    private bool Shows(int level) => _options.MaxLevel is not { } max || level <= max;

    private static Dictionary<Guid, decimal> Nets(IEnumerable<Posting> postings) =>
        postings.GroupBy(p => p.AccountId).ToDictionary(g => g.Key, g => g.Sum(p => p.Debit - p.Credit));

    /// <summary>
    /// Own net plus all descendants' totals, recursively.
    /// </summary>
    private decimal Total(ChartOfAccount a, IReadOnlyDictionary<Guid, decimal> nets) =>
        nets.GetValueOrDefault(a.Id) + Kids(a).Sum(c => Total(c, nets));

    /// <summary>
    /// Catches subtrees whose totals cancel to zero but still had postings.
    /// </summary>
    private bool HasMovement(ChartOfAccount a, IReadOnlyDictionary<Guid, decimal> nets) =>
        nets.TryGetValue(a.Id, out var net) && net != 0m || Kids(a).Any(c => HasMovement(c, nets));

    private void Tree(List<ReportRow> rows, ChartOfAccount node, int level, IReadOnlyDictionary<Guid, decimal> nets, int sign = 1, int depth = 0)
    {
        var total = Total(node, nets);
        // Nodes past the max depth emit nothing, not even their trailing row, and their children
        // are skipped.
        if (!Shows(depth)) return;
        // Hidden zero nodes drop their whole subtree but still get their trailing row.
        if (_options.HideZero && total == 0 && !HasMovement(node, nets))
        {
            AddRowAfter(rows, node, level, sign);
            return;
        }
        _partyLedgers.TryGetValue(node.Id, out var ledgers);
        var lines = new List<ReportRow>();
        // Party lines sit one level deeper, so they appear only when that depth is shown.
        if (ledgers is not null && Shows(depth + 1))
        {
            foreach (var l in ledgers)
            {
                var balance = l.Lines.Sum(p => p.Debit - p.Credit);
                if (_options.HideZero && balance == 0) continue;
                lines.Add(PartyRow(l, node, level + 1, [(decimal)sign * balance]));
            }
        }
        // A node with party lines renders as a heading even if it is not a group. The sign can
        // flip amounts for a whole subtree.
        rows.Add(new ReportRow(node.Code, node.Name, level, node.IsGroup || lines.Count > 0 ? ReportRowStyle.Heading : ReportRowStyle.Normal, [(decimal)sign * total], node.Id, null, null, null, false, null, null, null, _sides.TryGetValue(node.Id, out var kind) ? kind : null, null));
        rows.AddRange(lines);
        foreach (var c in Kids(node)) Tree(rows, c, level + 1, nets, sign, depth + 1);
        // The trailing row follows the party lines and all descendants.
        AddRowAfter(rows, node, level, sign);
    }

    private void AddRowAfter(List<ReportRow> rows, ChartOfAccount node, int level, int sign)
    {
        if (_rowsAfter.TryGetValue(node.Id, out var after) && after.Balance != 0) rows.Add(after.Make(level, (decimal)sign * after.Balance));
    }
}
