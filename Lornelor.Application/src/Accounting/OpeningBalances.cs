/*
 * Sums, per account in one company, the debit-minus-credit net of non-deleted opening-balance
 * entry lines posted to the account the entry itself references. Nothing filters by date, and an
 * optional account id narrows the query to one account.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// The account's stored opening, summed per account: the non-deleted
/// opening-balance entries that reference the account itself, read with no
/// date bound.
/// </summary>
internal static class OpeningBalances
{
    public static async Task<Dictionary<Guid, decimal>> ForAccountsAsync(
        IApplicationDbContext context, Guid companyId, CancellationToken cancellationToken,
        Guid? onlyAccountId = null)
    {
        // Only lines whose account equals the entry's ReferenceId are kept, so the entry's other
        // lines are ignored.
        var openings = await context.JournalEntries.AsNoTracking()
            .Join(context.JournalEntryLines.AsNoTracking(), e => e.Id, l => l.JournalEntryId, (e, l) => new { e, l })
            .Where(x => x.e.CompanyId == companyId && !x.e.IsDeleted
                && x.e.EntryType == JournalEntryType.OpeningBalance
                && x.e.ReferenceType == null && x.e.ReferenceId != null
                && x.l.AccountId == x.e.ReferenceId
                && (onlyAccountId == null || x.l.AccountId == onlyAccountId))
            .Select(x => new { x.l.AccountId, Net = x.l.DebitAmount - x.l.CreditAmount })
            .ToListAsync(cancellationToken);
        return openings.GroupBy(r => r.AccountId).ToDictionary(g => g.Key, g => g.Sum(r => r.Net));
    }
}
