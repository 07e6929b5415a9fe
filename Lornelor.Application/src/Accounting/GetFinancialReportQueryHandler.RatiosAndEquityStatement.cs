/*
 * Produces two of the handler's report tables and a helper that adds a percentage column to any
 * table, working from the handler's shared account list and the postings passed in. The ratio
 * table nets all postings for balances and only profit-and-loss postings for sales, cost and
 * profit. It then groups the ratios under headings, with a formula beside each. The equity
 * statement splits postings at the 'from' date into before and within, and lists each capital
 * account's opening, credits, debits and closing. It ends with a row for profit still in the
 * profit-and-loss accounts and a grand total.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Parties;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Builds a financial report from the chart of accounts and the posted ledger.
/// </summary>
public sealed partial class GetFinancialReportQueryHandler : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
    /// <summary>Ids of an account and every account under it.</summary>
    private HashSet<Guid> Under(params string[] codes)
    {
        // An id reached through two overlapping codes is stored once in the set, so Balance in
        // Ratios does not count it twice.
        var ids = new HashSet<Guid>();
        foreach (var a in _accounts.Where(a => codes.Any(a.InSubtree)))
            Collect(a, ids);
        return ids;
    }

    /// <summary>
    /// Adds a column giving each row's first figure as a percentage of the report's total assets
    /// (Balance Sheet) or total income (everything else). Without such a total the table is returned as it is.
    /// </summary>
    private static ReportTable WithPercent(ReportTable table)
    {
        string[] words = table.Kind == FinancialReportKind.BalanceSheet ? ["total assets"] : ["total income"];
        // The Balance Sheet is measured against its total assets row and any other kind against
        // its total income row. The match is the first Subtotal or Total row whose label contains
        // the words, ignoring case.
        var totalRow = table.Rows.FirstOrDefault(r =>
            r.Style is ReportRowStyle.Subtotal or ReportRowStyle.Total
            && words.Any(w => r.Label.Contains(w, StringComparison.OrdinalIgnoreCase)));

        // No matching row, a missing or null first figure, or a zero total leaves the table
        // unchanged, which also avoids dividing by zero.
        if (totalRow?.Values.FirstOrDefault() is not decimal total || total == 0)
            return table;

        // Every row, headings included, gets one extra value so rows stay as wide as the columns.
        // The total's absolute size is used so a row keeps its own sign: a first figure of 250
        // against a total of −1000 gives 25.0, and a row with no first figure gets null.
        var rows = table.Rows
            .Select(r => r with
            {
                Values =
                [
                    .. r.Values,
                    r.Values.FirstOrDefault() is decimal value
                        ? Math.Round(value / Math.Abs(total) * 100, 1)
                        : (decimal?)null,
                ],
            })
            .ToList();

        return table with
        {
            Columns = [.. table.Columns, "% of " + totalRow.Label],
            Rows = rows,
        };
    }

    private ReportTable Ratios(
        List<Posting> postings,
        DateTime? from,
        DateTime to)
    {
        // balances nets every posting given, for figures as on the 'to' date; profitNets nets only
        // profit-and-loss postings, for the period's sales, cost and profit.
        var balances = Nets(postings);
        var profitNets = Nets(postings.Where(p => p.InProfitAndLoss));

        var income = Roots(a => a.AccountType is AccountType.Income or AccountType.OtherIncome).ToList();
        var cost   = Roots(a => a.AccountType is AccountType.Cost or AccountType.OtherCost).ToList();

        // The income total is negated before use, and net profit takes away every root cost
        // account's total, cost of sales included. Only a root cost account with code "5" counts
        // as cost of sales, and the figure is 0 when there is none.
        var revenue = -income.Sum(a => Total(a, profitNets));
        var costOfSalesAccount = cost.FirstOrDefault(a => a.Code == "5");
        var costOfSales = costOfSalesAccount is null ? 0 : Total(costOfSalesAccount, profitNets);
        var netProfit = revenue - cost.Sum(a => Total(a, profitNets));

        // Balance sums the nets of an account code and everything under it, with an id missing
        // from balances counting as 0.
        decimal Balance(string code) => Under(code).Sum(i => balances.GetValueOrDefault(i));

        var currentAssets = Balance("11");
        var currentLiabilities = -Balance("21");
        var stock = Balance("1104001");
        var debtors = Balance("1103001");
        var creditors = -Balance("2101001");

        // Equity adds the period's profit, still held in the profit-and-loss accounts, to the
        // capital accounts' totals, so return on equity and debt to equity use capital including
        // that profit.
        var liabilities = -Roots(a => ChartRules.ClassOf(a.AccountType) == AccountType.Liability).Sum(a => Total(a, balances));
        var profit = -Roots(a => IsProfitAndLoss(a.AccountType)).Sum(a => Total(a, profitNets));
        var equity = -Roots(a => a.AccountType == AccountType.Capital).Sum(a => Total(a, balances)) + profit;

        // Activity ratios are over the period the sales happened in.
        var began = from
            ?? postings.Where(p => p.InProfitAndLoss).Select(p => (DateTime?)p.Date).Min()
            ?? to;
        // Without a 'from' date the period starts at the earliest profit-and-loss posting, or at
        // 'to' if there is none. The count is inclusive and at least 1, so a start ten days before
        // 'to' gives 11 days and a start after 'to' gives 1.
        var days = Math.Max(1, (to.Date - began.Date).Days + 1);

        var rows = new List<ReportRow>();

        // Headings sit at level 0 with no values; each ratio is a level-1 row with a single value
        // and its formula as Detail, shown under the table's DetailHeading.
        void Heading(string text) =>
            rows.Add(new ReportRow(null, text, 0, ReportRowStyle.Heading, []));

        void Ratio(string name, decimal? value, string formula) =>
            rows.Add(new ReportRow(null, name, 1, ReportRowStyle.Normal, [value]) { Detail = formula });

        Heading("Can the business pay what is due soon?");
        Ratio(
            "Current ratio (times)",
            Div(currentAssets, currentLiabilities, 1),
            "Current assets ÷ current liabilities");
        Ratio(
            "Quick ratio (times)",
            Div(currentAssets - stock, currentLiabilities, 1),
            "Current assets without stock ÷ current liabilities");
        Ratio(
            "Working capital",
            currentAssets - currentLiabilities,
            "Current assets − current liabilities");

        Heading("How much of each sale is profit?");
        // Div's last argument is 100 for the percentages and 1 for the other ratios.
        Ratio("Gross profit %", Div(revenue - costOfSales, revenue, 100), "Gross profit ÷ income");
        Ratio("Net profit %", Div(netProfit, revenue, 100), "Net profit ÷ income");
        Ratio("Return on equity %", Div(netProfit, equity, 100), "Net profit of the period ÷ capital & equity");

        Heading("How fast does money and stock move?");
        // The day-based ratios scale a balance by the period's length: debtors of 5000 against
        // revenue of 36500 over 365 days comes to 50 days.
        Ratio(
            "Days to collect from customers",
            Div(debtors * days, revenue, 1),
            $"Debtors ÷ income × {days} days");
        Ratio(
            "Days to pay suppliers",
            Div(creditors * days, costOfSales, 1),
            $"Creditors ÷ cost of sales × {days} days");
        Ratio(
            "Days of stock held",
            Div(stock * days, costOfSales, 1),
            $"Stock ÷ cost of sales × {days} days");
        Ratio("Stock turnover (times)", Div(costOfSales, stock, 1), "Cost of sales ÷ stock");

        Heading("How much is borrowed?");
        Ratio(
            "Debt to equity (times)",
            Div(liabilities, equity, 1),
            "All liabilities ÷ capital & equity");

        // The table is returned as a draft with a single Result column.
        return new ReportTable(
            FinancialReportKind.Ratios,
            "Ratio Analysis",
            Between(from, to),
            ["Result"],
            rows,
            "Balances are as on the 'to' date; sales, cost and profit are for the period. An empty result has nothing to divide by.",
            Draft: true, DetailHeading: "How it is worked out");
    }

    private ReportTable EquityStatement(
        List<Posting> postings,
        DateTime? from,
        DateTime to)
    {
        // With no 'from' date, before is empty and within holds every posting, so all history
        // counts as movement in the period.
        var before = postings.Where(p => from.HasValue && p.Date < from.Value).ToList();
        var within = postings.Where(p => !from.HasValue || p.Date >= from.Value).ToList();

        // Visit collects non-group capital accounts and descends through the children of every
        // other account, so capital accounts under a group are reached from their root.
        var equityIds = new List<ChartOfAccount>();
        void Visit(ChartOfAccount a)
        {
            if (a is { AccountType: AccountType.Capital, IsGroup: false })
                equityIds.Add(a);
            else
                foreach (var child in Kids(a)) Visit(child);
        }
        foreach (var a in Roots(a => a.AccountType == AccountType.Capital))
            Visit(a);

        var rows = new List<ReportRow>();
        decimal totalOpening = 0, totalAdded = 0, totalTakenOut = 0;

        foreach (var account in equityIds.OrderBy(a => a.Code, StringComparer.Ordinal))
        {
            // Whatever is credited on an equity account in the period counts as added and whatever
            // is debited as taken out, whichever side the account normally sits on.
            var opening = -before.Where(p => p.AccountId == account.Id).Sum(p => p.Debit - p.Credit);
            var injected = within.Where(p => p.AccountId == account.Id).Sum(p => p.Credit);
            var withdrawn = within.Where(p => p.AccountId == account.Id).Sum(p => p.Debit);

            if (account.IsGroup && opening == 0 && injected == 0 && withdrawn == 0)
                continue;
            // With HideZero on, an account with no opening and no movement is left out.
            if (_options.HideZero && opening == 0 && injected == 0 && withdrawn == 0)
                continue;

            // The Profit / loss column is null for each capital account, and zero movements show
            // as null rather than 0.
            rows.Add(new ReportRow(
                account.Code,
                account.Name,
                1,
                ReportRowStyle.Normal,
                new decimal?[]
                {
                    opening,
                    null,
                    injected == 0 ? null : injected,
                    withdrawn == 0 ? null : withdrawn,
                    opening + injected - withdrawn,
                },
                account.Id,
                null,
                null,
                null,
                true));

            totalOpening += opening;
            totalAdded += injected;
            totalTakenOut += withdrawn;
        }

        // Profit (or loss) still sitting in the profit-and-loss accounts is closed into capital
        // when it is reported, so it belongs in this statement's closing figure rather than being
        // only implied by the Balance Sheet matching it.
        var profitAccounts = _accounts.Where(a => IsProfitAndLoss(a.AccountType)).Select(a => a.Id).ToHashSet();
        // Every account of a profit-and-loss type is included, not only roots. Postings whose type
        // IsClosing accepts are kept apart from the period's profit. Closing 3000 of profit with a
        // debit to these accounts gives a moved figure of −3000, shown as 3000 taken out, and a
        // profit closing of 0, while capital shows the 3000 added.
        var profitOpening = -before.Where(p => profitAccounts.Contains(p.AccountId)).Sum(p => p.Debit - p.Credit);
        var profitForPeriod = -within.Where(p => profitAccounts.Contains(p.AccountId) && !IsClosing(p.Type)).Sum(p => p.Debit - p.Credit);
        var profitMoved = -within.Where(p => profitAccounts.Contains(p.AccountId) && IsClosing(p.Type)).Sum(p => p.Debit - p.Credit);
        var profitClosing = profitOpening + profitForPeriod + profitMoved;
        // The label follows only the sign of the period's profit. A positive moved figure goes in
        // Added, and a negative one, turned positive, goes in Taken out.
        rows.Add(new ReportRow(
            null,
            profitForPeriod >= 0 ? "Profit not yet closed" : "Loss not yet closed",
            1,
            ReportRowStyle.Normal,
            [
                profitOpening,
                profitForPeriod,
                profitMoved > 0 ? profitMoved : null,
                profitMoved < 0 ? -profitMoved : null,
                profitClosing,
            ],
            null,
            null,
            null,
            null,
            false));

        // The grand total is every capital account's closing plus the profit closing. The total
        // row puts moved profit into the Added or Taken out totals the same way the profit row
        // does.
        var grandTotal = totalOpening + totalAdded - totalTakenOut + profitClosing;
        rows.Add(new ReportRow(
            null,
            "Total capital & equity",
            0,
            ReportRowStyle.Total,
            [
                totalOpening + profitOpening,
                profitForPeriod,
                totalAdded + (profitMoved > 0 ? profitMoved : 0),
                totalTakenOut + (profitMoved < 0 ? -profitMoved : 0),
                grandTotal,
            ],
            null,
            null,
            null,
            null,
            false));

        return new ReportTable(
            FinancialReportKind.EquityStatement,
            "Statement of Changes in Equity",
            Between(from, to),
            ["Opening", "Profit / loss", "Added", "Taken out", "Closing"],
            rows,
            "The closing total is the Total capital & equity on the Balance Sheet of the same date.",
            Draft: true);
    }
}
