/*
 * Returns the most recent journal entries of one requested entry type for the current company as
 * cashbook rows, each with its total debit amount. Headers are fetched first with a clamped limit.
 * A second query then sums debit line amounts per entry id for just those headers, and the two
 * results are joined in memory.
 */
using System.Linq;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Banking;

public sealed class GetRecentCashbookEntriesQueryHandler
    : IRequestHandler<GetRecentCashbookEntriesQuery, Result<IReadOnlyList<CashbookEntryDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetRecentCashbookEntriesQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<IReadOnlyList<CashbookEntryDto>>> Handle(
        GetRecentCashbookEntriesQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<CashbookEntryDto>>();

        // Caps the page size to the range 1 to 200, so a Take of 0 becomes 1 and 500 becomes 200.
        var take = Math.Clamp(request.Take, 1, 200);

        // Q1: recent non-deleted headers matching the requested entry type.
        var headers = await _context.JournalEntries
            .AsNoTracking()
            .Where(j => j.CompanyId == companyId && !j.IsDeleted
                     && (int)j.EntryType == (int)request.EntryType)
            .OrderByDescending(j => j.EntryDate)
            .ThenByDescending(j => j.CreatedOn)
            .Take(take)
            .Select(j => new
            {
                j.Id,
                j.EntryNumber,
                j.EntryDate,
                j.Description,
                j.ReferenceNumber
            })
            .ToListAsync(cancellationToken);

        // These header ids restrict the second query to the entries returned above; when none were
        // found the list is empty and the sum matches nothing.
        var ids = headers.Select(h => h.Id).ToList();

        // Q2: total debit per entry id.
        var amountById = await _context.JournalEntryLines
            .AsNoTracking()
            .Where(l => ids.Contains(l.JournalEntryId))
            .GroupBy(l => l.JournalEntryId)
            .Select(g => new { JournalEntryId = g.Key, Amount = g.Sum(l => l.DebitAmount) })
            .ToDictionaryAsync(x => x.JournalEntryId, x => x.Amount, cancellationToken);

        // Output keeps the header order from the first query; an entry with no lines is absent
        // from the dictionary and reports 0.
        return Result.Success<IReadOnlyList<CashbookEntryDto>>(
            headers.Select(e => new CashbookEntryDto(
                e.Id,
                e.EntryNumber,
                e.EntryDate,
                e.Description,
                e.ReferenceNumber,
                amountById.TryGetValue(e.Id, out var amt) ? amt : 0m)).ToList());
    }
}
