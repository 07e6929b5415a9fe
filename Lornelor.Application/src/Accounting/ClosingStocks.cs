using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Closing stock amounts entered out of band and how they adjust each statement.
/// The books carry no stock account, so the amounts live on the statement
/// request, supplied at generation.
/// </summary>
public static class ClosingStocks
{
    /// <summary>
    /// The stock accounts under the `1104` parent, or empty when there is
    /// none.
    /// </summary>
    public static async Task<List<Guid>> InventoryAccountIdsAsync(
        IApplicationDbContext db,
        Guid companyId,
        CancellationToken ct)
    {
        // Loading the whole chart once lets the tree walk below run in memory.
        var accounts = await db.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .Select(a => new { a.Id, a.Code, a.ParentAccountId })
            .ToListAsync(ct);

        var parent = accounts.FirstOrDefault(a => a.Code == "1104001");
        if (parent is null) return [];

        // The walk starts from the parent of 1104001 when that parent was loaded, otherwise from
        // 1104001 itself. A deleted parent is filtered out above and so counts as absent.
        var root = parent.ParentAccountId is { } p
            && accounts.Any(a => a.Id == p)
            ? p
            : parent.Id;

        var ids = new List<Guid> { root };
        // ids grows while it is read. Each pass appends the children of ids[i], so the list ends
        // holding the root and all its descendants.
        for (var i = 0; i < ids.Count; i++)
            ids.AddRange(accounts
                .Where(a => a.ParentAccountId == ids[i])
                .Select(a => a.Id));

        return ids;
    }

    /// <summary>
    /// The closing stock in force at a date, or null when none exists. The entry
    /// carries the month it is set for, the latest stated at or before the date.
    /// </summary>
    public static ClosingStockEntry? InForce(StatementOptions options, DateTime date) =>
        options.ClosingStock
            .Where(c => c.Month.Date <= date.Date)
            .OrderByDescending(c => c.Month)
            .FirstOrDefault();

    /// <summary>
    /// What adding the closing stock in force at a date does to books that
    /// carry no stock, the stock being on the income statement. Zero when no
    /// stock is in force at that date.
    /// </summary>
    public static decimal Adjustment(
        IEnumerable<ClosingStockEntry> entries,
        DateTime date,
        decimal books)
    {
        // Entries with an equal Month keep their input order, so the one listed first wins.
        var on = entries
            .Where(c => c.Month.Date <= date.Date)
            .OrderByDescending(c => c.Month)
            .FirstOrDefault();

        if (on is null) return 0;
        // A stated 5,000 against books of 3,200 gives 1,800. A stated amount below the books gives
        // a negative adjustment.
        return on.Amount - books;
    }

    /// <summary>
    /// The adjustment at a date, the books being the balance of the given
    /// stock accounts up to and including that day. Zero when no stock is
    /// in force at that date.
    /// </summary>
    public static async Task<decimal> AdjustmentAsync(
        IApplicationDbContext db,
        Guid companyId,
        StatementOptions options,
        IReadOnlyCollection<Guid> inventoryIds,
        DateTime date,
        CancellationToken ct)
    {
        var on = InForce(options, date);
        // Returning here skips the journal query when nothing is in force.
        if (on is null) return 0;

        var day = date.Date;
        var books = await db.JournalEntryLines.AsNoTracking()
            .Join(db.JournalEntries.AsNoTracking(), l => l.JournalEntryId, e => e.Id, (l, e) => new { l, e })
            .Where(h => h.e.CompanyId == companyId && !h.e.IsDeleted
                && inventoryIds.Contains(h.l.AccountId) && h.e.EntryDate <= day)
            .SumAsync(h => h.l.DebitAmount - h.l.CreditAmount, ct);

        return on.Amount - books;
    }

    /// <summary>
    /// A company's books for a year ending at a date, gross, each month
    /// for itself and the period before, from which closing stocks entered
    /// out of band are applied at generation.
    /// </summary>
    public sealed record BooksYear(
        DateTime First,
        decimal BooksBefore,
        IReadOnlyList<BooksMonth> Months);

    /// <summary>
    /// One month of an out of band closing stock year.
    /// </summary>
    public sealed record BooksMonth(
        DateTime End,
        decimal Books,
        decimal Sales,
        decimal Cost);

    public static async Task<BooksYear> YearAsync(
        IApplicationDbContext db,
        Guid companyId,
        DateTime yearEnd,
        CancellationToken ct)
    {
        // last is the final day of yearEnd's month and first is the first day eleven months before
        // it, so a March yearEnd spans April through March.
        var last = new DateTime(yearEnd.Year, yearEnd.Month, 1).AddMonths(1).AddDays(-1);
        var first = new DateTime(last.Year, last.Month, 1).AddMonths(-11);

        var stock = await InventoryAccountIdsAsync(db, companyId, ct);

        var accounts = await db.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .Select(a => new { a.Id, a.Code, a.ParentAccountId })
            .ToListAsync(ct);

        // Returns every account with the code plus all of its descendants, not only leaf accounts.
        // Empty when no account has the code.
        List<Guid> Leaves(string code)
        {
            var ids = accounts.Where(a => a.Code == code).Select(a => a.Id).ToList();
            for (var i = 0; i < ids.Count; i++)
                ids.AddRange(accounts
                    .Where(a => a.ParentAccountId == ids[i])
                    .Select(a => a.Id));
            return ids;
        }

        var sales = Leaves("41");
        var cost = Leaves("5");
        // Distinct fetches each account once, but an account in more than one set is still counted
        // in each monthly sum.
        var all = stock.Concat(sales).Concat(cost).Distinct().ToList();

        // The stock balance before first opens the running total.
        var before = await db.JournalEntryLines.AsNoTracking()
            .Join(db.JournalEntries.AsNoTracking(), l => l.JournalEntryId, e => e.Id, (l, e) => new { l, e })
            .Where(h => h.e.CompanyId == companyId && !h.e.IsDeleted
                && stock.Contains(h.l.AccountId) && h.e.EntryDate < first)
            .SumAsync(h => h.l.DebitAmount - h.l.CreditAmount, ct);

        // The exclusive bound one day past last keeps entries timed during the last day. Grouping
        // inside the query returns only per-month, per-account totals.
        var rows = await db.JournalEntryLines.AsNoTracking()
            .Join(db.JournalEntries.AsNoTracking(), l => l.JournalEntryId, e => e.Id, (l, e) => new { l, e })
            .Where(h => h.e.CompanyId == companyId && !h.e.IsDeleted
                && all.Contains(h.l.AccountId)
                && h.e.EntryDate >= first && h.e.EntryDate < last.AddDays(1))
            .GroupBy(h => new
            {
                h.e.EntryDate.Year,
                h.e.EntryDate.Month,
                h.l.AccountId,
                Closing = h.e.EntryType == JournalEntryType.Closing,
            }, h => h.l)
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                g.Key.AccountId,
                g.Key.Closing,
                Net = g.Sum(x => x.DebitAmount - x.CreditAmount),
            })
            .ToListAsync(ct);

        var months = new List<BooksMonth>();
        var running = before;

        for (var k = 0; k < 12; k++)
        {
            var month = first.AddMonths(k);
            var m = rows.Where(r => r.Year == month.Year && r.Month == month.Month).ToList();

            // Stock counts every entry type, closing entries included, and adds to the running
            // total, so each month's Books is the stock balance at its end.
            running += m.Where(r => stock.Contains(r.AccountId)).Sum(r => r.Net);
            // Sales carry credit balances, so the net is negated: credits of 1,000 against debits
            // of 200 give sales of 800. Closing entries are left out of sales and cost so the
            // month stays gross.
            var salesMonth = -m.Where(r => !r.Closing && sales.Contains(r.AccountId)).Sum(r => r.Net);
            var costMonth = m.Where(r => !r.Closing && cost.Contains(r.AccountId)).Sum(r => r.Net);

            months.Add(new BooksMonth(
                month.AddMonths(1).AddDays(-1),
                running, salesMonth, costMonth));
        }

        return new BooksYear(first, before, months);
    }
}
