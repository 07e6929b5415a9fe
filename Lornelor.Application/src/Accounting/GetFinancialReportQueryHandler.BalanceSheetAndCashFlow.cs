using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Banking;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Builds the financial reports as plain <see cref="ReportTable"/>s from the posted journal.
/// Profit that has not been closed off is shown on the Balance Sheet as a capital line, dated
/// from the day after the last closing. The Cash Flow Statement matches every cash or bank
/// movement to the other accounts <em>in the same entry</em>.
/// </summary>
public sealed partial class GetFinancialReportQueryHandler
    : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
    private ReportTable BalanceSheet(
        List<Posting> postings,
        DateTime to,
        IReadOnlyDictionary<Guid, (decimal Debit, decimal Credit)> partySides)
    {
        var nets = Nets(postings);
        var rows = new List<ReportRow>();
        // These fields carry state between calls, so clear them first or an earlier report's party
        // sides and extra rows leak into this one.
        _sides.Clear();
        _rowsAfter.Clear();

        // Party balances split by side: those on the other side are shown as advances.
        decimal receivableAccess = 0, payableAccess = 0;
        var receivables = _accounts.FirstOrDefault(a => a.Code == "1103001");
        var payables = _accounts.FirstOrDefault(a => a.Code == "2101001");
        if (receivables is not null && payables is not null &&
            partySides.TryGetValue(receivables.Id, out var ca) &&
            partySides.TryGetValue(payables.Id, out var cl))
        {
            // Nets run debit-positive, so adding the credit-side party total takes customers in
            // credit out of receivables, and subtracting the debit-side total takes suppliers in
            // debit out of payables.
            nets[receivables.Id] = nets.GetValueOrDefault(receivables.Id) + ca.Credit;
            nets[payables.Id] = nets.GetValueOrDefault(payables.Id) - cl.Debit;
            _sides[receivables.Id] = PartyBalanceSide.Debit;
            _sides[payables.Id] = PartyBalanceSide.Credit;
            // Whatever these calls add to receivableAccess and payableAccess goes into the asset
            // and liability totals below, keeping the split amounts in the balance check.
            Ledger(receivables, payables, cl.Debit, "Advances to suppliers",
                PartyBalanceSide.Debit, ref receivableAccess);
            Ledger(payables, receivables, -ca.Credit, "Advances from customers",
                PartyBalanceSide.Credit, ref payableAccess);
        }

        var assetRoots = Roots(a => ChartRules.ClassOf(a.AccountType) == AccountType.Asset).ToList();
        var liabilityRoots = Roots(a => ChartRules.ClassOf(a.AccountType) == AccountType.Liability).ToList();
        var capitalRoots = Roots(a => a.AccountType == AccountType.Capital).ToList();

        foreach (var account in assetRoots)
        {
            Tree(rows, account, 0, nets, 1, 0);
        }
        var assets = assetRoots.Sum(a => Natural(a, nets)) + receivableAccess;
        rows.Add(new ReportRow(
            null, "Total assets", 0, ReportRowStyle.Total,
            new[] { (decimal?)assets }));

        foreach (var account in liabilityRoots)
        {
            Tree(rows, account, 0, nets, -1, 0);
        }
        var liabilities = -liabilityRoots.Sum(a => Natural(a, nets)) - payableAccess;
        rows.Add(new ReportRow(
            null, "Total liabilities", 0, ReportRowStyle.Subtotal,
            new[] { (decimal?)liabilities }));

        foreach (var account in capitalRoots)
        {
            Tree(rows, account, 0, nets, -1, 0);
        }

        // Income and expenses since the period was last closed off: profit not yet closed is
        // reported on the Balance Sheet so the two statements agree.
        var profitAndLoss = -Roots(a => IsProfitAndLoss(a.AccountType))
            .Sum(a => Natural(a, nets));
        // Label the row with the day after the last closing, so the period it covers is clear.
        var closedUntil = _closedUntil?.AddDays(1);
        // A zero result still gets a row when nothing has been closed yet, so the capital section
        // always shows where profit stands.
        if (profitAndLoss != 0 || closedUntil is null)
        {
            var label = (profitAndLoss >= 0 ? "Profit" : "Loss") + " not yet closed";
            if (closedUntil is { } since)
            {
                label += $" (since {since:dd MMM yyyy})";
            }
            rows.Add(new ReportRow(null, label, 1, ReportRowStyle.Normal,
                [profitAndLoss], OpensReport: FinancialReportKind.ProfitAndLoss,
                OpensFrom: closedUntil));
        }

        var equity = -capitalRoots.Sum(a => Natural(a, nets)) + profitAndLoss;
        rows.Add(new ReportRow(
            null, "Total capital & equity", 0, ReportRowStyle.Subtotal,
            new[] { (decimal?)equity }));

        rows.Add(new ReportRow(
            null, "Total liabilities, capital & equity", 0, ReportRowStyle.Total,
            new[] { (decimal?)(liabilities + equity) }));

        // This compares exact decimals with no tolerance, unlike the cash flow tie below.
        var balanced = assets == liabilities + equity;
        return new ReportTable(
            FinancialReportKind.BalanceSheet, "Balance Sheet", AsOn(to), ["Amount"], rows,
            balanced
                ? "Assets equal liabilities plus capital."
                : $"Out of balance by {Math.Abs(assets - liabilities - equity):N2}.",
            balanced);
    }

    /// <summary>
    /// Cash position at the start and end, and every movement between. Each net movement is put
    /// down to the other accounts in the same cash entry, weighted by how much of them moved:
    /// that is what says cash went up because a customer paid, rather than simply "cash:
    /// debit".
    /// </summary>
    private async Task<ReportTable> CashFlowAsync(
        List<Posting> postings, Guid companyId, DateTime? from, DateTime to, CancellationToken ct)
    {
        var cashAccounts = await BankAccounts.GetEligibleAsync(_context, companyId, ct);
        var cashIds = cashAccounts.Select(a => a.Id).ToHashSet();

        var byAccount = new Dictionary<Guid, decimal>();
        foreach (var entry in postings.Where(p => (from is null || p.EntryDate >= from) &&
                p.EntryDate <= to)
            .GroupBy(p => p.EntryId))
        {
            // Cash moved only between cash and bank accounts nets to zero here and is skipped,
            // which is why transfers never appear.
            var net = entry.Where(p => cashIds.Contains(p.AccountId)).Sum(p => p.Debit - p.Credit);
            if (net == 0)
            {
                continue;
            }
            var others = entry.Where(p => !cashIds.Contains(p.AccountId)).ToList();
            var otherNet = others.Sum(p => p.Credit - p.Debit);
            // Skipping a zero other side also keeps the division below from dividing by zero.
            if (otherNet == 0)
            {
                continue;
            }
            foreach (var posting in others)
            {
                // Each other posting gets its share of the cash net. For example, cash net +100
                // with revenue credited 150 and an expense debited 50 gives otherNet 100, so
                // revenue gets +150 and the expense -50. The division can leave rounding
                // remainders.
                byAccount[posting.AccountId] = byAccount.GetValueOrDefault(posting.AccountId) +
                    (posting.Credit - posting.Debit) * net / otherNet;
            }
        }

        var rows = new List<ReportRow>();
        decimal operating = 0;
        foreach (var (section, title) in new[] { ("Operating", "Operating activities"),
            ("Investing", "Investing activities"), ("Financing", "Financing activities") })
        {
            // Accounts whose section is not one of these three are left out of the rows and the
            // totals, and the tie check then fails.
            var accounts = byAccount
                .Where(kv => _accounts.Any(a => a.Id == kv.Key && a.CashFlowSection == section))
                .Select(kv => (Account: _accounts.Single(a => a.Id == kv.Key), Amount: kv.Value))
                .OrderBy(x => x.Account.Code, StringComparer.Ordinal)
                .ToList();

            rows.Add(new ReportRow(null, title, 0, ReportRowStyle.Heading, [null]));
            foreach (var (account, amount) in accounts)
            {
                rows.Add(new ReportRow(
                    account.Code, FlowLabel(account), 1, ReportRowStyle.Normal,
                    [amount], account.Id));
            }
            var subtotal = accounts.Sum(i => i.Amount);
            rows.Add(new ReportRow(
                null, $"Net cash from {title.ToLowerInvariant()}", 0, ReportRowStyle.Subtotal,
                [subtotal]));
            // This adds up all three sections, so it is the net change in cash and not operating
            // cash alone.
            operating += subtotal;
        }
        // With no start date the flows cover all history, so the opening balance stays 0.
        var opening = postings.Where(p => cashIds.Contains(p.AccountId) &&
                from is not null && p.EntryDate < from)
            .Sum(p => p.Debit - p.Credit);
        var closing = postings.Where(p => cashIds.Contains(p.AccountId) && p.EntryDate <= to)
            .Sum(p => p.Debit - p.Credit);

        rows.Add(new ReportRow(
            null, operating >= 0 ? "Net increase in cash" : "Net decrease in cash",
            0, ReportRowStyle.Total, [operating]));
        rows.Add(new ReportRow(null, "Cash and bank at the start", 0, ReportRowStyle.Normal,
            [opening]));
        rows.Add(new ReportRow(null, "Cash and bank at the end", 0, ReportRowStyle.Total,
            [closing]));

        // The half-cent tolerance absorbs rounding from the proportional split above.
        var tie = Math.Abs(opening + operating - closing) < 0.005m;
        return new ReportTable(
            FinancialReportKind.CashFlow, "Cash Flow Statement", Between(from, to),
            ["Amount"], rows,
            "Positive amounts are money in, negative amounts money out. Cash moved between cash " +
            "and bank accounts is not counted.",
            tie);
    }

    /// <summary>
    /// What the other side of a cash movement is called. Party control accounts are named for
    /// what the movement was — not the generic party control name.
    /// </summary>
    private static string FlowLabel(ChartOfAccount account) => account.Code switch
    {
        "1103001" => "Received from customers",
        "2101001" => "Paid to suppliers",
        "1103002" => "Remitted by collectors",
        _ => account.Name
    };
}
