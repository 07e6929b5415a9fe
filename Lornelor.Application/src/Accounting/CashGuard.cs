/*
 * Decides whether booking, editing or deleting journal entries would push a cash-in-hand or bank
 * account of a company below zero, and returns a user-facing message if so. CheckAsync adds up the
 * outgoing amounts per account code and loads the lines of the entries being replaced. It returns
 * early when nothing goes out, when the company allows both kinds of negative balance, or when a
 * caller has opened a CheckedByCaller scope. Otherwise it replays each affected account's balance
 * day by day from the earliest date involved, starting from the opening balance that
 * BalanceBeforeAsync gives. BalanceBeforeAsync also backs BalanceOnAsync; the journal and chart
 * queries read without tracking and skip deleted rows and other companies.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Cash safety: refuse a book/edit/delete that would leave cash in hand - or a bank
/// account - below zero, unless the company allows it (see Company Settings).
/// </summary>
public static class CashGuard
{
    /// <summary>
    /// Set while a caller has already done the check itself; it flows with the async context
    /// until the returned scope restores it.
    /// </summary>
    private static readonly AsyncLocal<bool> CheckedByCallerNow = new();

    /// <summary>
    /// Opens a scope in which every CheckAsync in the same async flow returns null. The method is
    /// synchronous, so the value it sets stays in the caller's context until the scope is disposed.
    /// </summary>
    public static IDisposable CheckedByCaller()
    {
        // The earlier value is kept so that nested scopes unwind correctly: disposing an inner
        // scope leaves the outer one still set to true.
        var before = CheckedByCallerNow.Value;
        CheckedByCallerNow.Value = true;
        return new Restore(() => CheckedByCallerNow.Value = before);
    }

    /// <summary>
    /// Runs the given undo action on Dispose, which lets a using block end the scope.
    /// </summary>
    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    /// <summary>
    /// Returns a message (short, in the user's words) when the move would leave a cash/bank
    /// account in this firm negative, otherwise null. <paramref name="movements"/> are the
    /// amounts going out per account code; <paramref name="replacing"/> are the ids of the
    /// journal entries the move will overwrite. <paramref name="date"/> is the move's date.
    /// </summary>
    public static async Task<string?> CheckAsync(IApplicationDbContext context, Guid companyId,
        DateTime date,
        IEnumerable<(string Side, decimal Amount)> movements,
        CancellationToken cancellationToken,
        IReadOnlyCollection<Guid>? replacing = null)
    {
        // The caller has already checked inside an open scope, so no second check runs and nothing
        // is reported.
        if (CheckedByCallerNow.Value)
        {
            return null;
        }

        var start = date.Date;
        // Empty ids and repeated ids are dropped; with no ids, the replaced-line query below never
        // runs.
        var left = replacing?.Where(id => id != Guid.Empty).Distinct().ToList() ?? [];
        // Amounts for the same code are summed, with case ignored, so "1101001" and its lower-case
        // form count as one account; negative amounts reduce the total.
        var moving = movements
            .GroupBy(m => m.Side, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(m => m.Amount), StringComparer.OrdinalIgnoreCase);
        // These are the lines the move will overwrite. They are still stored, so the daily totals
        // below include them, and the replay subtracts them again.
        var replaced = left.Count == 0 ? [] : await context.JournalEntryLines
            .AsNoTracking()
            .Join(context.JournalEntries.AsNoTracking(),
                l => l.JournalEntryId,
                e => e.Id,
                (l, e) => new { l, e })
            .Where(h => h.e.CompanyId == companyId && !h.e.IsDeleted && !h.l.IsDeleted &&
                        left.Contains(h.e.Id))
            .Select(h => new ReplacedLine(
                h.l.AccountId,
                h.e.EntryDate,
                h.l.DebitAmount,
                h.l.CreditAmount))
            .ToListAsync(cancellationToken);

        // With no positive outflow and nothing replaced, no balance can drop, so company settings
        // are never loaded.
        if (!moving.Any(m => m.Value > decimal.Zero) && replaced.Count == 0)
        {
            return null;
        }

        var options = await CompanyOptions.LoadAsync(context, companyId, cancellationToken);
        if (options.AllowNegativeCash && options.AllowNegativeBank)
        {
            return null;
        }

        var accounts = await context.ChartOfAccounts
            .AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .Select(a => new { a.Id, a.Code, a.Name, a.ParentAccountId, a.CurrentBalance, a.AccountType })
            .ToListAsync(cancellationToken);
        // The lookup by id lets Under climb the parent chain in memory instead of querying once
        // per level.
        var byId = accounts.ToDictionary(a => a.Id);

        // Walks up from parentId through the firm's accounts and returns true once a group with
        // groupCode appears; a missing or deleted parent ends the climb with false.
        bool Under(Guid? parentId, string groupCode)
        {
            while (parentId.HasValue && byId.TryGetValue(parentId.Value, out var group))
            {
                if (group.Code == groupCode)
                {
                    return true;
                }

                parentId = group.ParentAccountId;
            }

            return false;
        }

        // An account is checked only when a positive amount leaves its code or when one of the
        // replaced lines posts to it.
        var touched = accounts
            .Where(a => (moving.TryGetValue(a.Code, out var amount) && amount > decimal.Zero) ||
                        replaced.Any(r => r.AccountId == a.Id))
            .ToList();

        foreach (var account in touched)
        {
            var code = account.Code;
            // Cash is the account 1101001 or anything below group 1101; bank is checked only when
            // the account is not cash, so no account counts as both.
            var isCash = code == "1101001" || Under(account.ParentAccountId, "1101");
            var isBank = !isCash && (code == "1102001" || Under(account.ParentAccountId, "1102"));
            if ((!isCash && !isBank) || (isCash ? options.AllowNegativeCash : options.AllowNegativeBank))
            {
                continue;
            }

            var debitNormal = ChartRules.IsDebitNormal(account.AccountType);
            // Turns debit and credit into balance effect. For a debit-normal account, debit 30 and
            // credit 10 give +20.
            decimal Signed(decimal debit, decimal credit) => debitNormal ? debit - credit : credit - debit;

            var outgoing = moving.GetValueOrDefault(code);
            // The per-day balance effect of the replaced lines, which disappears once they are
            // overwritten.
            var leaving = replaced
                .Where(r => r.AccountId == account.Id)
                .GroupBy(r => r.Date.Date)
                .ToDictionary(g => g.Key, g => g.Sum(r => Signed(r.Debit, r.Credit)));
            // If nothing goes out and the removed lines only lowered the balance, removing them
            // can only raise it.
            if (outgoing <= decimal.Zero && leaving.Values.All(v => v <= decimal.Zero))
            {
                continue;
            }

            // The replay starts at the earliest date involved. Removing a line dated before the
            // move can change every later day.
            var from = leaving.Count == 0 ? start : new[] { start, leaving.Keys.Min() }.Min();
            var daily = await context.JournalEntryLines
                .AsNoTracking()
                .Join(context.JournalEntries.AsNoTracking(),
                    l => l.JournalEntryId,
                    e => e.Id,
                    (l, e) => new { l, e })
                .Where(h => h.e.CompanyId == companyId
                            && !h.e.IsDeleted
                            && !h.l.IsDeleted
                            && h.l.AccountId == account.Id
                            && h.e.EntryDate >= from)
                .GroupBy(h => h.e.EntryDate, h => h.l)
                .Select(g => new
                {
                    Date = g.Key,
                    Debit = g.Sum(x => x.DebitAmount),
                    Credit = g.Sum(x => x.CreditAmount)
                })
                .ToListAsync(cancellationToken);
            // EntryDate may carry a time, so the totals are grouped again by calendar day.
            var current = daily
                .GroupBy(x => x.Date.Date)
                .ToDictionary(g => g.Key, g => g.Sum(x => Signed(x.Debit, x.Credit)));
            // Every day with a posting, every day with a removed line, and the move's own date are
            // replayed in order.
            var days = current.Keys
                .Concat(leaving.Keys)
                .Append(start)
                .Where(d => d >= from)
                .Distinct()
                .OrderBy(d => d)
                .ToList();

            // now tracks the balance as it stands, and after tracks the balance with this move
            // applied. Both start from the balance before from.
            var now = await BalanceBeforeAsync(context, companyId, account.Id, from, debitNormal,
                cancellationToken);
            var after = now;
            foreach (var day in days)
            {
                var change = current.GetValueOrDefault(day);
                now += change;
                // The outflow counts at the end of the move's date. Example: opening 100, no other
                // postings, 150 out, so after is -50 while now stays 100.
                after += change - leaving.GetValueOrDefault(day) - (day == start ? outgoing : decimal.Zero);
                // A day is reported only when it ends below zero and lower than it would without
                // the move, so an account already negative is not blamed on this move.
                if (after >= decimal.Zero || after >= now)
                {
                    continue;
                }

                // In the example above the message reads "has 100.00 and 150.00 would go out",
                // because after plus outgoing is 100.
                if (day == start && outgoing > decimal.Zero)
                {
                    return $"{account.Code} {account.Name} would go below zero: on {start:dd-MM-yyyy} (this entry's date) it has {after + outgoing:N2} " +
                           $"and {outgoing:N2} would go out. " + Advice(isCash);
                }

                // The shortfall falls on a day the move itself changes, either its date or a date
                // whose lines are removed.
                if (day == start || leaving.ContainsKey(day))
                {
                    return $"{account.Code} {account.Name} would go below zero on {day:dd-MM-yyyy}: with this, it would have {after:N2} at the end of that day. " +
                           Advice(isCash);
                }

                // Example: 200 at the start, 150 out on the start date, then -100 the next day.
                // now is 100 and after is -50, so the later day gets the message. When now is
                // itself negative, the loop goes on to the next day.
                if (now >= decimal.Zero)
                {
                    return $"{account.Code} {account.Name} would go below zero on {day:dd-MM-yyyy}: it has {now:N2} at the end of that day, and this entry " +
                           $"dated {start:dd-MM-yyyy} would leave it {after:N2}. The money is there on {start:dd-MM-yyyy}, but it is needed later. " +
                           Advice(isCash);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The account, the entry date, and the debit and credit of one line from an entry being
    /// replaced.
    /// </summary>
    private sealed record ReplacedLine(Guid AccountId, DateTime Date, decimal Debit,
        decimal Credit);

    /// <summary>
    /// The account's balance from the entries dated before <paramref name="day"/>.
    /// </summary>
    private static async Task<decimal> BalanceBeforeAsync(IApplicationDbContext context,
        Guid companyId, Guid accountId, DateTime day, bool debitNormal,
        CancellationToken cancellationToken)
    {
        // The lines are grouped by the one account id, which yields a single row of sums, or none
        // when the account has no earlier postings.
        var balance = await context.JournalEntryLines
            .AsNoTracking()
            .Join(context.JournalEntries.AsNoTracking(), l => l.JournalEntryId, e => e.Id,
                (l, e) => new { l, e })
            .Where(h => h.e.CompanyId == companyId
                        && !h.e.IsDeleted
                        && !h.l.IsDeleted
                        && h.l.AccountId == accountId
                        && h.e.EntryDate < day)
            .GroupBy(h => h.l.AccountId, h => h.l)
            .Select(g => new { Debit = g.Sum(x => x.DebitAmount), Credit = g.Sum(x => x.CreditAmount) })
            .FirstOrDefaultAsync(cancellationToken);
        // With no earlier postings the balance is zero.
        if (balance is null)
        {
            return decimal.Zero;
        }

        return debitNormal
            ? balance.Debit - balance.Credit
            : balance.Credit - balance.Debit;
    }

    /// <summary>
    /// The account's balance at the end of <paramref name="date"/>; null when the firm does
    /// not have the account.
    /// </summary>
    public static async Task<decimal?> BalanceOnAsync(IApplicationDbContext context,
        Guid companyId, Guid accountId, DateTime date, CancellationToken cancellationToken)
    {
        var account = await context.ChartOfAccounts
            .AsNoTracking()
            .Where(a => a.Id == accountId
                        && a.CompanyId == companyId
                        && !a.IsDeleted)
            .Select(a => new { a.AccountType })
            .FirstOrDefaultAsync(cancellationToken);
        if (account is null)
        {
            return null;
        }

        // Passing the start of the next day takes in every entry dated on the given day, whatever
        // its time.
        return await BalanceBeforeAsync(context, companyId, accountId, date.Date.AddDays(1),
            ChartRules.IsDebitNormal(account.AccountType), cancellationToken);
    }

    /// <summary>
    /// The wording matches the kind of account, and each version names the Company Settings option
    /// that would allow the negative balance.
    /// </summary>
    private static string Advice(bool isCash)
        => isCash
            ? "Record the cash coming in first, or allow cash in hand below zero in Company Settings."
            : "Record the money coming in first, or allow bank accounts below zero (overdraft) in Company Settings.";
}
