using System.Collections.Immutable;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Parties;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Builds a report from the posted journal.
///
/// A control account's cached balance is not summed here: it can be wrong
/// (an engine entry can change the account behind it), and then the report
/// disagrees with every ledger page. Each report condenses the lines that
/// were read instead, so the total taken below is the one the ledger holds
/// by definition.
/// </summary>
public sealed partial class GetFinancialReportQueryHandler
    : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
    private ReportTable AccountSummary(
            List<Posting> postings, DateTime? from, DateTime to)
    {
        // Opening balance nets only the postings that AtStart picks for this period.
        var before = Nets(postings.Where(p => AtStart(p, from, to)));
        var moved = postings
            .Where(p => Moved(p, from, to))
            .ToList();
        var debits = moved.GroupBy(p => p.AccountId)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Debit));
        var credits = moved.GroupBy(p => p.AccountId)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Credit));
        // Closing nets every posting passed in, with no date test here.
        var closing = Nets(postings);

        // Tree order, so a group's rows sit under its own heading.
        var rows = new List<ReportRow>();
        void Walk(ChartOfAccount account, int level)
        {
            rows.Add(new ReportRow(
                account.Code,
                account.Name,
                level,
                account.IsGroup ? ReportRowStyle.Group : ReportRowStyle.Normal,
                new decimal?[]
                {
                    Total(account, before),
                    Total(account, debits),
                    Total(account, credits),
                    Total(account, closing),
                },
                AccountId: account.Id));
            foreach (var child in Kids(account)) Walk(child, level + 1);
        }

        // Every root is walked, so the whole chart is listed.
        foreach (var root in Roots(_ => true)) Walk(root, 0);

        // Debit and credit are summed from the moved lines, not from the rows above: a group row
        // and its children's rows both appear, so adding the rows would count them twice. Opening
        // and closing are left blank.
        rows.Add(new ReportRow(
            null, "Total",
            0,
            ReportRowStyle.Total,
            new decimal?[]
            {
                null,
                moved.Sum(p => p.Debit),
                moved.Sum(p => p.Credit),
                null,
            }));

        return new ReportTable(
            FinancialReportKind.AccountSummary, "Account Summary",
            Between(from, to),
            new[] { "Opening", "Debit", "Credit", "Closing" },
            rows,
            Note: null,
            RightAlign: true,
            DrCrColumns: new[] { 0, 3 });
    }

    private ReportTable GroupSummary(
            List<Posting> postings, ChartOfAccount group, DateTime? from, DateTime to)
    {
        var before = Nets(postings.Where(p => AtStart(p, from, to)));
        var moved = postings
            .Where(p => Moved(p, from, to))
            .ToList();
        var debits = moved.GroupBy(p => p.AccountId)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Debit));
        var credits = moved.GroupBy(p => p.AccountId)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Credit));
        var closing = Nets(postings);

        var rows = new List<ReportRow>();
        // When only balances are asked for, accounts that end at zero are
        // folded into one line instead of a row each.
        var balanceOnly = new SettledLine();
        foreach (var child in Kids(group))
        {
            var opening = Total(child, before);
            var period = Total(child, debits);
            var credit = Total(child, credits);
            var now = Total(child, closing);
            // An account with all four values zero is dropped entirely, and never reaches the
            // folded line below.
            if (_options.HideZero && opening == 0m && period == 0m && credit == 0m && now == 0m)
                continue;

            // This test runs after the HideZero test. An account with movement that ends at zero
            // is added to the single folded line rather than getting its own row.
            if (_options.WithBalanceOnly && now == 0m)
            {
                balanceOnly.Add(opening, period, credit);
                continue;
            }
            rows.Add(new ReportRow(
                child.Code, child.Name, 0,
                child.IsGroup ? ReportRowStyle.Group : ReportRowStyle.Normal,
                new decimal?[] { opening, period, credit, now },
                child.Id));
        }

        // Postings made straight to the group itself are missing from the
        // rows above; they get a row of their own so the columns still add up.
        var ownOpening = before.GetValueOrDefault(group.Id);
        var ownDebit = debits.GetValueOrDefault(group.Id);
        var ownCredit = credits.GetValueOrDefault(group.Id);
        var ownClosing = closing.GetValueOrDefault(group.Id);
        // This row is added only when some column of the group's own postings is nonzero.
        if (ownOpening != 0m || ownDebit != 0m || ownCredit != 0m || ownClosing != 0m)
        {
            rows.Add(new ReportRow(
                group.Code, $"Posted to {group.Name} itself", 0,
                ReportRowStyle.Normal,
                new decimal?[] { ownOpening, ownDebit, ownCredit, ownClosing },
                group.Id, IsUnassigned: true));
        }

        // The folded line goes after the group's own row and before the total.
        balanceOnly.AddTo(rows, "account");

        // This total is built from the dictionaries, not from the rows list. Hidden and folded
        // accounts therefore still count toward it.
        rows.Add(new ReportRow(
            null, $"Total {group.Name}",
            0,
            ReportRowStyle.Total,
            new decimal?[] { Total(group, before), Total(group, debits), Total(group, credits), Total(group, closing) }));

        return new ReportTable(
            FinancialReportKind.GroupSummary, $"{group.Code} {group.Name}",
            Between(from, to),
            new[] { "Opening", "Debit", "Credit", "Closing" },
            rows,
            Note: rows.Count == 1
                ? "Nothing in this group for these dates."
                : "Click a group to see what is inside it, or an account to open its ledger.",
            RightAlign: true,
            DrCrColumns: new[] { 0, 3 });
    }

    /// <summary>
    /// One row of a party ledger: a counterparty, or the group of lines the
    /// engine cannot place under one. A party's row carries the party; the
    /// unassigned row carries the control account instead.
    /// </summary>
    private static ReportRow PartyRow(
        PartyLedger party, ChartOfAccount control, int level,
        IReadOnlyList<decimal?> values) =>
        party.PartyId is { } partyId
            ? new ReportRow(
                party.Code,
                party.Name,
                level,
                ReportRowStyle.Normal,
                values,
                PartyKind: party.Kind,
                PartyId: partyId)
            : new ReportRow(
                control.Code,
                party.Name,
                level,
                ReportRowStyle.Normal,
                values,
                AccountId: control.Id,
                IsUnassigned: true);

    /// <summary>
    /// Every posting in the period, one after another: what the ledger page
    /// shows for each account per entry, in the order things happened.
    /// Capped, and says so — a year has tens of thousands of lines.
    /// </summary>
    private async Task<ReportTable> DayBookAsync(
        List<Posting> postings, Guid companyId, DateTime? from, DateTime to, CancellationToken ct)
    {
        var rows = new List<ReportRow>();
        // Cancelled documents are removed before grouping, so the listed entries, the count and
        // the totals all leave them out. When nothing is removed, hidden stays null and adds
        // nothing to the note.
        var inPeriod = postings.Where(p => InPeriod(p, from, to)).ToList();
        string? hidden = null;
        if (_options.HideCancelled)
            (inPeriod, hidden) = WithoutCancelled(inPeriod,
                await LedgerDocuments.ByIdAsync(_context, companyId, inPeriod.Select(p => p.RefId), ct));
        // Entries are ordered by date, then by entry number in ordinal order. The order therefore
        // does not depend on culture, and numbers compare character by character (for example,
        // "10" sorts before "9").
        var entries = inPeriod
            .GroupBy(p => p.EntryId)
            .OrderBy(g => g.First().Date)
            .ThenBy(g => g.First().EntryNumber, StringComparer.Ordinal)
            .ToList();
        // The cap counts entries, not lines. An entry is never split across the limit.
        var shown = entries.Take(DayBookLimit).ToList();

        // Documents are fetched only for the entries that are shown.
        var documents = await LedgerDocuments.ByIdAsync(_context, companyId, shown.Select(g => g.First().RefId), ct);
        var names = await LedgerDocuments.ShowNamesAsync(_context, companyId, ct);

        foreach (var entry in shown)
        {
            // The entry's heading row is taken from its first posting in the order the postings
            // were read.
            var first = entry.First();
            rows.Add(new ReportRow(
                $"{first.Date:dd/MM/yy}  {first.RefNumber ?? first.EntryNumber}",
                LedgerDocuments.Describe(first.Description,
                    DocumentOf(documents, first), names),
                0,
                ReportRowStyle.Group,
                new decimal?[] { null, null },
                Source: first.Source));
            // Lines with the largest debit come first, so debit lines are listed above credit-only
            // lines.
            foreach (var line in entry.OrderByDescending(p => p.Debit))
            {
                rows.Add(new ReportRow(
                    line.AccountCode,
                    line.AccountName + (string.IsNullOrWhiteSpace(line.LineNote)
                        ? "" : " — " + line.LineNote),
                    1,
                    ReportRowStyle.Normal,
                    new decimal?[]
                    {
                        line.Debit == 0m ? null : line.Debit,
                        line.Credit == 0m ? null : line.Credit,
                    },
                    AccountId: line.AccountId));
            }
        }

        // The totals use every line in the period, including entries cut off by the cap.
        rows.Add(new ReportRow(
            null, "Total",
            0,
            ReportRowStyle.Total,
            new decimal?[] { inPeriod.Sum(p => p.Debit), inPeriod.Sum(p => p.Credit) }));

        return new ReportTable(
            FinancialReportKind.DayBook, "Day Book",
            Between(from, to),
            new[] { "Debit", "Credit" },
            rows,
            Note: entries.Count > DayBookLimit
                ? $"The first {DayBookLimit:N0} of {entries.Count:N0} entries are listed " +
                  "(the totals cover all of them): choose shorter dates to see the rest, " +
                  "or search Finance › Journal Entries." + hidden
                : $"{entries.Count} entries." + hidden,
            RightAlign: true);
    }
}
