/*
 * Builds report tables from a list of postings and the chart of accounts in _accounts: a trial
 * balance at a date, an activity trial balance with opening, period and closing columns, and a
 * profit and loss. It also builds a comparison that runs one report twice and merges the two
 * tables. Each tree report walks its root accounts depth-first and adds rows as it goes, then
 * appends a total row. Grouping and summing go through the Nets, Debit, Credit, Roots, Kids, Tree
 * and Total helpers.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Shared;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Accounting
{
    public sealed partial class GetFinancialReportQueryHandler : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
    {
        // ----- Trial balance -----

        // Every leaf account appears, even one with no entries: a zero row still confirms the figure was looked at and was nothing.
        private ReportTable TrialBalance(List<Posting> postings, DateTime to)
        {
            IReadOnlyDictionary<Guid, decimal> nets = Nets(postings);
            List<ReportRow> rows = new();

            foreach (ChartOfAccount root in Roots(_ => true))
            {
                Walk(root, 0);
            }

            // Totals are taken over every non-group account, not over the walked rows. A positive
            // net counts as a debit, and a negative one counts as a credit with its sign flipped.
            // For example, nets of 100, -60 and -40 give debits 100 and credits 100, so the table
            // balances; nets of 100 and -70 give "Out of balance by 30.00."
            List<decimal> balances = _accounts
                .Where(a => !a.IsGroup)
                .Select(a => nets.TryGetValue(a.Id, out decimal n) ? n : decimal.Zero)
                .ToList();

            decimal debits = balances.Where(n => n > 0).Sum();
            decimal credits = -balances.Where(n => n < 0).Sum();

            rows.Add(new ReportRow(null, "Total", 0, ReportRowStyle.Total, [debits, credits]));

            return new ReportTable(FinancialReportKind.TrialBalance, "Trial Balance", AsOn(to), new[] { "Debit", "Credit" }, rows,
                Note: debits == credits ? "Debits and credits agree." : $"Out of balance by {Math.Abs(debits - credits):N2}.",
                IsBalanced: debits == credits);

            // Rows are added in pre-order, so each heading comes right before its children, and
            // depth grows by one for each level.
            void Walk(ChartOfAccount account, int depth)
            {
                // An account with children is a heading with no amounts; a leaf shows its net on
                // its own side, debit or credit.
                bool shown = _accounts.Any(a => a.ParentAccountId == account.Id);
                decimal?[] amounts = shown ? Array.Empty<decimal?>() : new decimal?[] { Debit(nets, account.Id), Credit(nets, account.Id) };
                rows.Add(new ReportRow(account.Code, account.Name, depth, shown ? ReportRowStyle.Heading : ReportRowStyle.Detail, amounts, account.Id));
                foreach (ChartOfAccount child in Kids(account))
                {
                    Walk(child, depth + 1);
                }
            }
        }

        // ----- Trial balance with opening and closing -----

        private ReportTable ActivityTrialBalance(List<Posting> postings, DateTime? from, DateTime to)
        {
            // Opening uses only postings dated before the start day. When from is null, no posting
            // matches, so opening is built from an empty set.
            IReadOnlyDictionary<Guid, decimal> opening = Nets(postings.Where(p => from is not null && p.Date < from.Value.Date));

            // When from is null, every posting counts as period activity. Comparing against
            // from.Value.Date puts the whole start day inside the period.
            List<Posting> inPeriod = postings.Where(p => from is null || p.Date >= from.Value.Date).ToList();
            // These are gross debit and credit sums per account, not nets. An account with no
            // postings in the period is missing from both dictionaries, so GetValueOrDefault in
            // Walk returns zero for it.
            Dictionary<Guid, decimal> debits = inPeriod.GroupBy(p => p.AccountId).ToDictionary(g => g.Key, g => g.Sum(p => p.Debit));
            Dictionary<Guid, decimal> credits = inPeriod.GroupBy(p => p.AccountId).ToDictionary(g => g.Key, g => g.Sum(p => p.Credit));
            // Closing covers every posting, both those before the period and those within it.
            IReadOnlyDictionary<Guid, decimal> closing = Nets(postings);

            List<ReportRow> rows = new();
            foreach (ChartOfAccount root in Roots(_ => true))
            {
                Walk(root, 0);
            }

            List<ChartOfAccount> leaves = _accounts.Where(a => !a.IsGroup).ToList();
            // The period columns in the total row sum the raw amounts of all in-period postings.
            decimal?[] columns = { Debit(opening), Credit(opening), inPeriod.Sum(p => p.Debit), inPeriod.Sum(p => p.Credit), Debit(closing), Credit(closing) };
            rows.Add(new ReportRow(null, "Total", 0, ReportRowStyle.Total, columns));

            // The table counts as balanced only when all three pairs are equal: opening, period
            // and closing.
            bool agrees = columns[0] == columns[1] && columns[2] == columns[3] && columns[4] == columns[5];
            return new ReportTable(FinancialReportKind.TrialBalance, "Trial Balance (activity)", Between(from, to),
                new[] { "Opening Dr", "Opening Cr", "Debit", "Credit", "Closing Dr", "Closing Cr" }, rows,
                Note: agrees ? "Opening, period and closing columns all agree." : "The columns do not agree — check the entries.", IsBalanced: agrees);

            void Walk(ChartOfAccount account, int depth)
            {
                bool shown = _accounts.Any(a => a.ParentAccountId == account.Id);
                decimal?[] amounts = shown ? Array.Empty<decimal?>() : new decimal?[] { Debit(opening, account.Id), Credit(opening, account.Id), debits.GetValueOrDefault(account.Id), credits.GetValueOrDefault(account.Id), Debit(closing, account.Id), Credit(closing, account.Id) };
                rows.Add(new ReportRow(account.Code, account.Name, depth, shown ? ReportRowStyle.Heading : ReportRowStyle.Detail, amounts, account.Id));
                foreach (ChartOfAccount child in Kids(account))
                {
                    Walk(child, depth + 1);
                }
            }
        }

        // ----- Profit & Loss -----

        private ReportTable ProfitAndLoss(List<Posting> postings, DateTime? from, DateTime to)
        {
            // Only postings on or after the start day count. When from is null, every posting
            // counts.
            IReadOnlyDictionary<Guid, decimal> nets = Nets(postings.Where(p => from is null || p.Date >= from.Value.Date));

            List<ReportRow> rows = new();
            List<ChartOfAccount> income = Roots(a => a.AccountType is AccountType.Income or AccountType.OtherIncome).ToList();
            List<ChartOfAccount> expense = Roots(a => a.AccountType is AccountType.Expense or AccountType.OtherExpense).ToList();
            // The expense root with code "5" is split out as cost of sales. If there is none, cos
            // stays zero and no gross profit line is written.
            ChartOfAccount? costRoot = expense.FirstOrDefault(a => a.Code == "5");

            rows.Add(new ReportRow(null, "Income", 0, ReportRowStyle.Heading, [null]));
            foreach (ChartOfAccount root in income)
            {
                // Income trees are passed sign -1, which matches the negation of the income total
                // below.
                Tree(rows, root, 1, nets, sign: -1);
            }

            // Income nets sit on the credit side, so the total is negated. For example, income
            // nets of -500 show as total income 500.
            decimal income_ = -Total(income, nets);
            rows.Add(new ReportRow(null, "Total income", 0, ReportRowStyle.Subtotal, [income_]));

            decimal cos = costRoot is { } ? Total(costRoot, nets) : decimal.Zero;
            if (costRoot is { })
            {
                rows.Add(new ReportRow(null, "Cost of sales", 0, ReportRowStyle.Heading, [null]));
                Tree(rows, costRoot, 1, nets, sign: 1);
                rows.Add(new ReportRow(null, "Total cost of sales", 0, ReportRowStyle.Subtotal, [cos]));
                // For example, income 500 less cost of sales 200 gives a gross profit of 300; a
                // negative result is labelled as a loss.
                rows.Add(new ReportRow(null, income_ - cos >= 0 ? "Gross profit" : "Gross loss", 0, ReportRowStyle.Total, [income_ - cos]));
            }

            // This list holds every expense root except the cost-of-sales root.
            List<ChartOfAccount> operating = expense.Where(a => a != costRoot).ToList();
            rows.Add(new ReportRow(null, "Expenses", 0, ReportRowStyle.Heading, [null]));
            foreach (ChartOfAccount root in operating)
            {
                Tree(rows, root, 1, nets);
            }

            decimal expenses = Total(operating, nets);
            rows.Add(new ReportRow(null, "Total expenses", 0, ReportRowStyle.Subtotal, [expenses]));

            // For example, 500 - 200 - 150 = 150, shown as a net profit.
            decimal net = income_ - cos - expenses;
            rows.Add(new ReportRow(null, net >= 0 ? "Net profit" : "Net loss", 0, ReportRowStyle.Total, [net]));

            return new ReportTable(FinancialReportKind.ProfitAndLoss, "Profit & Loss", Between(from, to), new[] { "Amount" }, rows);
        }

        // ----- Compare -----

        private async Task<Result<ReportTable>> CompareAsync(GetFinancialReportQuery request, ReportOptions options, Guid companyId, CancellationToken ct)
        {
            // The caller must set Compare. A reversed prior range is rejected before either report
            // is run.
            if (request.Compare!.PriorFrom > request.Compare.PriorTo)
            {
                return Result.Failure<ReportTable>("The comparison period starts after it ends.");
            }

            // The current period runs with the comparison removed. If it fails, that failure is
            // returned unchanged and the prior period is never run.
            Result<ReportTable> current = await Dispatch(request with { Compare = null }, options, companyId, ct);
            if (!current.IsSuccess)
            {
                return current;
            }

            // The prior query is built from Kind and the prior dates only.
            Result<ReportTable> prior = await Dispatch(new GetFinancialReportQuery(request.Kind, request.Compare.PriorFrom, request.Compare.PriorTo), options, companyId, ct);

            // A failed prior run is replaced by an empty table with no columns or rows, so the
            // merge always gets a table. The note below then overwrites the merged note.
            ReportTable table = MergeComparison(current.Value!, prior.IsSuccess ? prior.Value! : empty(request.Kind, request.Compare.PriorFrom, request.Compare.PriorTo));
            if (!prior.IsSuccess)
            {
                return Result.Ok(table with { Note = "Showing the selected period only — the prior period has no postings." });
            }

            return Result.Ok(table);

            ReportTable empty(FinancialReportKind kind, DateTime? anchor, DateTime to)
            {
                // The period label is AsOn when there is no start date and Between when there is
                // one.
                return new ReportTable(kind, "—", anchor is null ? AsOn(to) : Between(anchor, to), Array.Empty<string>(), Array.Empty<ReportRow>());
            }
        }
    }
}
