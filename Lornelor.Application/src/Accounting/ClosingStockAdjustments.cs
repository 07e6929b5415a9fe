using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// The book side of a closing stock adjustment — the value of inventory already
/// journalled to it — kept apart so that one adjustment cannot be read into
/// another. The document writes entries against itself, so reading plain
/// balances would mix its own earlier postings into the next run.
/// </summary>
public static class ClosingStockAdjustments
{
    public const string ReversalPrefix = "Reversal of closing stock";

    /// <summary>
    /// One reference per day.
    /// </summary>
    public static string Reference(DateTime date) => $"CLOSING-STOCK {date:yyyy-MM-dd}";

    /// <summary>
    /// The journal entries an adjustment for <paramref name="date"/> wrote,
    /// found by the reference they carry.
    /// </summary>
    public static Task<List<JournalEntry>> EntriesAsync(IApplicationDbContext db, Guid companyId, DateTime date, CancellationToken ct) =>
        db.JournalEntries.Where(e => e.CompanyId == companyId && !e.IsDeleted
            && e.EntryType == JournalEntryType.Adjustment
            && e.ReferenceType == null && e.ReferenceNumber == Reference(date.Date))
          .ToListAsync(ct);

    /// <summary>
    /// Inventory accounts at <paramref name="date"/>: entries dated on or before
    /// that day, with the entries in <paramref name="leaveOut"/> excluded.
    /// </summary>
    public static async Task<decimal> BooksValueAsync(IApplicationDbContext db, Guid companyId, DateTime date,
        IReadOnlyCollection<Guid> leaveOut, CancellationToken ct)
    {
        var ids = await ClosingStocks.InventoryAccountIdsAsync(db, companyId, ct);
        // The time of day is dropped, so any time passed in for the same day gives the same
        // cut-off.
        var day = date.Date;

        // Each line counts as debit minus credit, so a positive total means the inventory accounts
        // are debited on balance. Debits of 500 and credits of 200 give 300, and no matching lines
        // give 0.
        return await (from l in db.JournalEntryLines.AsNoTracking()
                      join e in db.JournalEntries.AsNoTracking() on l.JournalEntryId equals e.Id
                      where e.CompanyId == companyId && !e.IsDeleted && !l.IsDeleted
                        && e.EntryDate <= day
                        && !leaveOut.Contains(e.Id)
                        && ids.Contains(l.AccountId)
                      select l.DebitAmount - l.CreditAmount).SumAsync(ct);
    }

    /// <summary>
    /// The net debit of each account over a set of journal entries, keyed by
    /// account code. The net is positive where an account has been debited
    /// more than credited; accounts that net to zero are left out.
    /// </summary>
    public static async Task<Dictionary<string, decimal>> NetsAsync(IApplicationDbContext db,
        IReadOnlyCollection<Guid> entryIds, CancellationToken ct)
    {
        // With no entries there is nothing to net, so no query is run.
        if (entryIds.Count == 0) return new Dictionary<string, decimal>();
        var lines = await db.JournalEntryLines.AsNoTracking()
            .Where(l => entryIds.Contains(l.JournalEntryId) && !l.IsDeleted)
            .GroupBy(l => l.AccountCode)
            .Select(g => new { Code = g.Key, Net = g.Sum(l => l.DebitAmount - l.CreditAmount) })
            .ToListAsync(ct);
        // Grouping makes each code appear once, so ToDictionary cannot meet a duplicate key. An
        // account debited 100 and credited 100 nets to 0 and is dropped.
        return lines.Where(n => n.Net != 0).ToDictionary(n => n.Code, n => n.Net);
    }

    /// <summary>
    /// What an adjustment has journalled to inventory, netted from the entries
    /// it has created. Deleted lines are not counted.
    /// </summary>
    public static async Task<decimal> StockAdjustmentAsync(IApplicationDbContext db, Guid companyId,
        IReadOnlyCollection<Guid> entryIds, CancellationToken ct)
    {
        // With no entries the adjustment is 0, and neither the inventory accounts nor the lines
        // are loaded.
        if (entryIds.Count == 0) return 0m;
        var inventory = await ClosingStocks.InventoryAccountIdsAsync(db, companyId, ct);

        return await (from l in db.JournalEntryLines.AsNoTracking()
                      where entryIds.Contains(l.JournalEntryId) && !l.IsDeleted
                        && inventory.Contains(l.AccountId)
                      select l.DebitAmount - l.CreditAmount).SumAsync(ct);
    }
}
