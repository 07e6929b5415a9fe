using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Banking;
using Lornelor.Application.Features.Parties;
using Lornelor.Domain.Entities;
using Lornelor.Shared;

namespace Lornelor.Application.Features.Accounting;

public sealed partial class GetFinancialReportQueryHandler
    : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
    private async Task<ReportTable> BookAsync(
        List<Posting> postings, Guid companyId, DateTime? from, DateTime to,
        bool bank, CancellationToken ct)
    {
        var book = await BankAccounts.LoadAsync(_context, companyId, ct);

        // A bank book takes every account the book does not treat as cash, and a cash book takes
        // only the cash ones.
        var accounts = book.Accounts
            .Where(a => book.IsCash(a) == !bank)
            .ToList();

        var ids = accounts.Select(a => a.Id).ToHashSet();

        var mine = postings
            .Where(p => ids.Contains(p.AccountId))
            .ToList();

        // Opening balance is everything on these accounts before the start date. With no start
        // date, no line is earlier, so it starts at 0.
        var running = mine
            .Where(p => from is { } f && p.Date < f)
            .Sum(p => p.Debit - p.Credit);

        var rows = new List<ReportRow>
        {
            new(null, "Opening balance", 0, ReportRowStyle.Subtotal,
                [null, null, running])
        };

        // Only the rows pull the documents in to find their type.
        // Searching hundreds of sales and purchase tables for the
        // totals to sum would slow the report for no change.
        var (period, documents, hidden) = await ListedAsync(mine, companyId, from, to, ct);
        var removed = await LedgerDocuments.ShowNamesAsync(_context, companyId, ct);

        // The running balance depends on this order. Entry numbers compare ordinally, so "10"
        // sorts before "9".
        foreach (var r in period.OrderBy(p => p.Date).ThenBy(p => p.EntryNumber, StringComparer.Ordinal))
        {
            // Hidden lines net to zero per account, so leaving them out does not change the
            // running or closing balance.
            running += r.Debit - r.Credit;

            var what = LedgerDocuments.Describe(r.Description, DocumentOf(documents, r), removed)
                + (accounts.Count > 1 ? $"  [{r.AccountName}]" : "");

            rows.Add(new ReportRow(
                $"{r.Date:dd/MM/yy}  {r.RefNumber ?? r.EntryNumber}",
                what, 0, ReportRowStyle.Normal,
                [r.Debit == 0 ? null : r.Debit,
                 r.Credit == 0 ? null : r.Credit, running],
                Source: r.Source));
        }

        // Receipts and payments here are totals for the period only. Only the balance carries the
        // opening amount.
        rows.Add(new ReportRow(null, "Closing balance", 0, ReportRowStyle.Total,
            [period.Sum(p => p.Debit), period.Sum(p => p.Credit), running]));

        var kind = bank ? "Bank Book" : "Cash Book";
        var note = bank
            ? "Accounts: " + string.Join(", ", accounts.Select(a => $"{a.Code} {a.Name}"))
            : "Cash in hand (1111).";

        // The hidden-lines note is null or starts with a space, and C# concatenates null as empty
        // text.
        return new ReportTable(
            bank ? FinancialReportKind.BankBook : FinancialReportKind.CashBook,
            kind, Between(from, to), ["Receipts", "Payments", "Balance"], rows,
            note + hidden);
    }

    private ReportTable TaxSummary(List<Posting> postings, DateTime? from, DateTime to)
    {
        var rows = new List<ReportRow>();

        void Account(string label, string[] codes, int sign, string totalLabel)
        {
            var mine = _accounts
                .Where(a => codes.Contains(a.Code) && !a.IsGroup)
                .Select(a => a.Id)
                .ToHashSet();

            var amount = postings
                .Where(p => mine.Contains(p.AccountId)
                         && (from is null || p.Date >= from)
                         && p.Date <= to)
                .Sum(p => sign * (p.Credit - p.Debit));

            rows.Add(new ReportRow(null, label, 0, ReportRowStyle.Heading, [null, null, null, null]));

            // The code and link come from the first non-group account with a matching code, and
            // are null when there is none.
            rows.Add(new ReportRow(
                _accounts.FirstOrDefault(a => codes.Contains(a.Code) && !a.IsGroup)?.Code,
                totalLabel, 1, ReportRowStyle.Normal,
                [null, null, null, amount],
                _accounts.FirstOrDefault(a => codes.Contains(a.Code) && !a.IsGroup)?.Id,
                null, null, null, true));
        }

        Account("Owed to FBR", TaxOwed, 1, "Total tax payable");
        Account("Recoverable / adjustable", TaxRecoverable, -1, "Total recoverable");

        // This matches on each line's own account code, while the per-account rows above match
        // only non-group accounts by id.
        var owed = postings
            .Where(p => TaxOwed.Contains(p.AccountCode)
                     && (from is null || p.Date >= from)
                     && p.Date <= to)
            .Sum(p => p.Credit - p.Debit);

        var recoverable = postings
            .Where(p => TaxRecoverable.Contains(p.AccountCode)
                     && (from is null || p.Date >= from)
                     && p.Date <= to)
            .Sum(p => p.Debit - p.Credit);

        rows.Add(new ReportRow(null, "Sales tax for the period", 0, ReportRowStyle.Heading, [null, null, null, null]));
        rows.Add(new ReportRow("2102001", "Output tax charged on sales", 1, ReportRowStyle.Normal, [null, null, null, owed], _accounts.FirstOrDefault(a => a.Code == "2102001")?.Id, null, null, null, true));
        rows.Add(new ReportRow("1106001", "Less: input tax paid on purchases", 1, ReportRowStyle.Normal, [null, null, null, recoverable], _accounts.FirstOrDefault(a => a.Code == "1106001")?.Id, null, null, null, true));
        // Owed 500 against recoverable 700 gives -200, which is shown as refundable 200. A result
        // of exactly 0 reads as payable.
        rows.Add(new ReportRow(null, owed - recoverable >= 0
            ? "Net sales tax payable"
            : "Net sales tax refundable (carried forward)", 0, ReportRowStyle.Total,
            [null, null, null, Math.Abs(owed - recoverable)]));

        return new ReportTable(
            FinancialReportKind.TaxSummary, "Tax Summary", Between(from, to),
            ["Opening", "Added", "Paid / set off", "Closing"], rows,
            "Pay FBR with a Payment Voucher → General → Other accounts → the tax account. " +
            "Set input tax off against output tax with a Journal Voucher (debit 2130, credit 1145).");
    }

    private async Task<ReportTable> LedgerAsync(
        List<Posting> postings, Guid companyId, ChartOfAccount account, DateTime? from, DateTime to,
        CancellationToken ct)
    {
        // A group account reads the sum of every account under it.
        var ids = new HashSet<Guid>();

        void Collect(ChartOfAccount group)
        {
            // The account itself is included, so lines posted straight to a group still count.
            ids.Add(group.Id);

            foreach (var child in _accounts.Where(a => a.ParentAccountId == group.Id))
            {
                Collect(child);
            }
        }

        Collect(account);

        var mine = postings.Where(p => ids.Contains(p.AccountId)).ToList();

        var running = mine
            .Where(p => from is { } f && p.Date < f)
            .Sum(p => p.Debit - p.Credit);

        var rows = new List<ReportRow>
        {
            new(null, "Opening balance", 0, ReportRowStyle.Subtotal,
                [null, null, running])
        };

        // Only the rows pull the documents in to find their type.
        // Searching hundreds of sales and purchase tables for the
        // totals to sum would slow the report for no change.
        var (period, documents, hidden) = await ListedAsync(mine, companyId, from, to, ct);
        var removed = await LedgerDocuments.ShowNamesAsync(_context, companyId, ct);

        foreach (var r in period.OrderBy(p => p.Date).ThenBy(p => p.EntryNumber, StringComparer.Ordinal))
        {
            running += r.Debit - r.Credit;

            var what = LedgerDocuments.Describe(r.Description, DocumentOf(documents, r), removed)
                + (string.IsNullOrWhiteSpace(r.LineNote) || r.Description.Contains(
                    r.LineNote, StringComparison.OrdinalIgnoreCase)
                    ? "" : " — " + r.LineNote)
                + (account.IsGroup ? $"  [{r.AccountName}]" : "");

            rows.Add(new ReportRow(
                $"{r.Date:dd/MM/yy}  {r.RefNumber ?? r.EntryNumber}",
                what, 0, ReportRowStyle.Normal,
                [r.Debit == 0 ? null : r.Debit,
                 r.Credit == 0 ? null : r.Credit, running],
                Source: r.Source));
        }

        rows.Add(new ReportRow(null, "Closing balance", 0, ReportRowStyle.Total,
            [period.Sum(p => p.Debit), period.Sum(p => p.Credit), running]));

        return new ReportTable(
            FinancialReportKind.Ledger,
            $"Ledger — {account.Code} {account.Name}", Between(from, to),
            ["Debit", "Credit", "Balance"], rows,
            $"{period.Count} entries. Click an entry to open it.{hidden}",
            DrCrColumns: [2]);
    }

    /// <summary>
    /// The document a line belongs to, when it has one.
    /// </summary>
    private static LedgerDocument? DocumentOf(
        Dictionary<Guid, LedgerDocument> documents, Posting p)
        => p.RefId is { } id
            ? documents.GetValueOrDefault(id)
            : null;

    /// <summary>
    /// The lines shown, and the cancelled and edited ones checked
    /// against the documents behind them.
    ///
    /// An Invoice Editor change or a cancellation writes a Journal
    /// Voucher that returns the line to zero for the same document
    /// and reference. When cancelled documents are hidden, such lines
    /// are left out when the whole collection for the document is zero
    /// on each account; a line by line check would also strike
    /// everything already sold against a return, so what happened
    /// is taken as a whole.
    ///
    /// Lines put in by hand, with no document behind them, are
    /// always shown.
    /// </summary>
    private async Task<(List<Posting> Period, Dictionary<Guid, LedgerDocument> Documents, string? Note)> ListedAsync(
        IEnumerable<Posting> mine, Guid companyId, DateTime? from, DateTime to, CancellationToken ct)
    {
        var period = mine.Where(p => InPeriod(p, from, to)).ToList();

        var documents = await LedgerDocuments.ByIdAsync(
            _context, companyId, period.Select(p => p.RefId), ct);

        // With hiding off, every in-period line is listed and no note is added.
        if (!_options.HideCancelled)
        {
            return (period, documents, null);
        }

        var (listed, note) = WithoutCancelled(period, documents);

        return (listed, documents, note);
    }

    /// <summary>
    /// The lines left after a cancelled document has been set
    /// against itself on every account it touched.
    /// </summary>
    private static (List<Posting> Listed, string? Note) WithoutCancelled(
        List<Posting> period, Dictionary<Guid, LedgerDocument> documents)
    {
        // A document drops out only when it is cancelled and its in-period lines net to zero on
        // every account it touches. For example, debit 100 and credit 100 on one account go, but
        // debit 100 on one account against credit 100 on another stay. Lines with no RefId never
        // find a document, so they are never dropped.
        var gone = period
            .Where(p => DocumentOf(documents, p) is { Cancelled: true })
            .GroupBy(p => p.RefId)
            .Where(g => g.GroupBy(p => p.AccountId)
                         .All(a => a.Sum(p => p.Debit - p.Credit) == 0))
            .Select(g => g.Key)
            .ToHashSet();

        // Nothing to hide, so the same list comes back and there is no note.
        if (gone.Count == 0)
        {
            return (period, null);
        }

        var listed = period.Where(p => !gone.Contains(p.RefId)).ToList();

        // For example, 6 lines in the period with 4 listed gives "2 lines".
        return (listed, $" {period.Count - listed.Count} lines of cancelled or edited documents aren't shown; they come to nothing.");
    }
}
