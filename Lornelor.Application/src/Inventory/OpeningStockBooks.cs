using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Inventory;

/// <summary>
/// Reads back the account each opening stock line was credited to, and checks the account
/// an owner chooses to credit.
///
/// The counter-account comes from the journal entry a stock line actually posted rather
/// than from any item data.
/// </summary>
internal static class OpeningStockBooks
{
    public sealed record Line(Guid Id, Guid? ReferenceId, DateTime Date, DateTime CreatedOn);

    /// <summary>One live opening stock ledger line with its item and warehouse names.</summary>
    public sealed record Row(
        Guid Id, Guid? ReferenceId, DateTime TransactionDate, DateTime CreatedOn,
        Guid ProductId, string? ProductCode, string? ProductName,
        Guid WarehouseId, string WarehouseName, decimal Quantity, decimal UnitCost);

    /// <summary>
    /// The active company's live opening stock lines dated from <paramref name="from"/> to
    /// <paramref name="to"/>, for one warehouse or (null) every warehouse. Both the lines the
    /// opening list posts and the corrected lines an edit books are opening stock.
    /// </summary>
    public static async Task<List<Row>> ReadAsync(
        IApplicationDbContext db, CancellationToken ct, DateTime from, DateTime to, Guid? warehouseId = null)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return [];

        var query = db.StockLedgerEntries.AsNoTracking()
            .Where(e => e.CompanyId == companyId && !e.IsDeleted
                     && (e.TransactionType == StockTransactionType.Opening
                         || e.TransactionType == StockTransactionType.OpeningAdjustment)
                     && e.TransactionDate >= from && e.TransactionDate <= to);
        if (warehouseId is { } only)
            query = query.Where(e => e.WarehouseId == only);

        return await (
                from e in query
                join p in db.Products.AsNoTracking() on e.ProductId equals p.Id into ps
                from p in ps.DefaultIfEmpty()
                join w in db.Warehouses.AsNoTracking() on e.WarehouseId equals w.Id into ws
                from w in ws.DefaultIfEmpty()
                select new Row(e.Id, e.ReferenceId, e.TransactionDate, e.CreatedOn,
                    e.ProductId, p == null ? null : p.Code, p == null ? null : p.Name,
                    e.WarehouseId, w == null ? "" : w.Name, e.Quantity, e.UnitCost))
            .ToListAsync(ct);
    }

    /// <summary>
    /// The credited account of each listed line (see <see cref="CreditAccountsAsync"/>). The
    /// warehouse is the listing's scope; each line's account is read from its own entry.
    /// </summary>
    public static Task<Dictionary<Guid, (string Code, string Name)>> LinesAsync(
        IApplicationDbContext db, Guid companyId, Guid? warehouseId, IReadOnlyCollection<Line> lines, CancellationToken ct) =>
        CreditAccountsAsync(db, companyId, lines, ct);

    /// <summary>code and name of the credited account of each stock line, from its journal entry.</summary>
    public static async Task<Dictionary<Guid, (string Code, string Name)>> CreditAccountsAsync(
        IApplicationDbContext db, Guid companyId, IReadOnlyCollection<Line> lines, CancellationToken ct)
    {
        var result = new Dictionary<Guid, (string, string)>();
        // No lines means no queries and an empty map.
        if (lines.Count == 0) return result;

        // Journal rows that carry no reference at all are read too, so they can be matched
        // by the line's own date and creation time.
        var keys = lines.Select(l => (Guid?)l.Id)
                        .Concat(lines.Where(l => l.ReferenceId.HasValue).Select(l => l.ReferenceId))
                        .Distinct().ToList();
        var journals = await db.JournalEntries.AsNoTracking()
            .Where(j => j.CompanyId == companyId && !j.IsDeleted
                     && (j.ReferenceType == DocumentReferenceType.None
                         || j.ReferenceType == DocumentReferenceType.OpeningBalance
                         || j.ReferenceType == DocumentReferenceType.Opening)
                     && (j.ReferenceId == null || keys.Contains(j.ReferenceId)))
            .Select(j => new { j.Id, j.ReferenceId, j.EntryDate, j.CreatedOn })
            .ToListAsync(ct);

        var journalIds = journals.Select(j => j.Id).ToList();

        var journalLines = await db.JournalEntryLines.AsNoTracking()
            .Where(l => journalIds.Contains(l.JournalEntryId) && !l.IsDeleted)
            .Select(l => new { l.JournalEntryId, l.AccountId, l.AccountCode, l.DebitAmount, l.CreditAmount })
            .ToListAsync(ct);

        var chart = await db.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .Select(a => new { a.Id, a.Code, a.Name })
            .ToListAsync(ct);
        var byId = chart.ToDictionary(a => a.Id);

        var inventoryCode = StandardChartOfAccounts.Current("1104001");

        (string Code, string Name)? Resolve(Guid accountId, string code)
        {
            // Lookup is by id first; the case-insensitive code match only applies when the id is
            // absent from the company's chart.
            if (byId.TryGetValue(accountId, out var known))
                return (known.Code, known.Name);
            var match = chart.FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));
            if (match is null)
                return null;
            return (match.Code, match.Name);
        }

        // The counter-account is the largest net credit among the entry's lines that are
        // not Inventory.
        (string Code, string Name)? CreditedAccount(IEnumerable<Guid> entryIds)
        {
            var ids = entryIds.ToHashSet();
            // Either test marks inventory: the resolved code matching the current inventory code,
            // or the raw journal code being the standard one.
            bool IsInventory(Guid accountId, string code)
            {
                var c = Resolve(accountId, code)?.Code ?? code;
                return string.Equals(c, inventoryCode, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(code, "1104001", StringComparison.OrdinalIgnoreCase);
            }
            // Net credit is summed per account, so an account credited 500 and debited 200 in the
            // matched entries counts as 300; accounts at zero or net debit are never chosen.
            var credits = journalLines
                .Where(l => ids.Contains(l.JournalEntryId) && !IsInventory(l.AccountId, l.AccountCode))
                .GroupBy(l => (l.AccountId, l.AccountCode))
                .Select(g => new { g.Key, Amount = g.Sum(l => l.CreditAmount - l.DebitAmount) })
                .OrderByDescending(x => x.Amount)
                .FirstOrDefault(x => x.Amount > 0);
            // An account found neither by id nor by code still gets reported, using its journal
            // code for both code and name.
            return credits is null ? null
                : Resolve(credits.Key.Item1, credits.Key.Item2) ?? (credits.Key.Item2, credits.Key.Item2);
        }

        var unreferenced = journals.Where(j => j.ReferenceId is null).ToList();
        var candidate = chart.FirstOrDefault(c => c.Code == StandardChartOfAccounts.Current("3101001"));
        // If the chart lacks the current capital code, the standard code and name are used as they
        // stand.
        var fallback = candidate is null ? ("3101001", "Share Capital") : (candidate.Code, candidate.Name);
        foreach (var line in lines)
        {
            // Journals pointing at the line itself win; only when none of them credits a
            // non-inventory account is the line's ReferenceId tried, and only after that the
            // unreferenced journals.
            var journal = CreditedAccount(journals.Where(j => j.ReferenceId == line.Id).Select(j => j.Id))
                ?? (line.ReferenceId is { } reference
                    ? CreditedAccount(journals.Where(j => j.ReferenceId == reference).Select(j => j.Id))
                    : null);
            if (journal is null && unreferenced.Count > 0)
            {
                // Journals without a reference are matched by posting date first, then by
                // the closest creation time.
                var nearest = unreferenced
                    .OrderBy(j => j.EntryDate.Date == line.Date.Date ? 0 : 1)
                    .ThenBy(j => Math.Abs((j.CreatedOn - line.CreatedOn).Ticks))
                    .First();
                // Several lines can settle on the same unreferenced journal, and the chosen
                // journal may still credit nothing, leaving the line on the fallback.
                journal = CreditedAccount(new[] { nearest.Id });
            }

            // Every input line gets an entry, so callers never miss a key.
            result[line.Id] = journal ?? fallback;
        }

        return result;
    }

    /// <summary>
    /// The code must name a real account the company can credit. Group headings and the
    /// inventory account are rejected rather than silently posting about the wrong thing.
    /// </summary>
    public static async Task<Result<string>> CheckCreditAccountAsync(
        IApplicationDbContext db, Guid companyId, string? code, CancellationToken ct)
    {
        // A blank code defaults to 3101005; the code is tried as entered, then as mapped by
        // StandardChartOfAccounts.Current.
        var wanted = string.IsNullOrWhiteSpace(code) ? "3101005" : code.Trim();
        var account = await db.ChartOfAccounts.AsNoTracking()
                          .FirstOrDefaultAsync(a => a.CompanyId == companyId && !a.IsDeleted && a.Code == wanted, ct)
                      ?? await db.ChartOfAccounts.AsNoTracking()
                          .FirstOrDefaultAsync(a => a.CompanyId == companyId && !a.IsDeleted
                                                    && a.Code == StandardChartOfAccounts.Current(wanted), ct);

        if (account is null)
            return Result.Failure<string>($"Account {wanted} isn't in your chart of accounts. Choose another account to credit.");

        if (account.IsGroup)
            return Result.Failure<string>($"{account.Code} {account.Name} is a heading that totals the accounts under it. Choose one of those accounts instead.");

        if (account.Code == StandardChartOfAccounts.Current("1104001"))
            return Result.Failure<string>("Opening stock already goes into Inventory. Choose the account the stock came from, e.g. Difference in Opening Balances.");

        // The stored code is returned, which can differ from what was entered.
        return Result.Success(account.Code);
    }
}
