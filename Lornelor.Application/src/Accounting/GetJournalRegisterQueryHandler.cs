using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// The general journal — every posted entry, newest first, each line tagged with what
/// generated it. Read straight off <c>JournalEntry</c>, so it shows exactly what the
/// ledger posted.
///
/// It spans the whole books, every customer's and supplier's amounts and descriptions
/// in the open — the sales book, the revenue and all the debts — so, like the rest of
/// the books, only a reader who sees the whole of the business may open it.
/// </summary>
public sealed partial class GetJournalRegisterQueryHandler : IRequestHandler<GetJournalRegisterQuery, Result<JournalRegisterDto>>
{
    private readonly IApplicationDbContext _context;

    public GetJournalRegisterQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<JournalRegisterDto>> Handle(GetJournalRegisterQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<JournalRegisterDto>();
        // Refused before anything is read, so a limited role never reaches the query.
        if (ReportGate.LimitsParties) return Result.Failure<JournalRegisterDto>("Entries in the books show every customer's and supplier's amounts, so your role can't open them.");

        // Both bounds are cut to whole days and are inclusive, so entries dated on the last day
        // are kept whatever the request's time of day.
        var to = request.To.Date;
        var entries = _context.JournalEntries.AsNoTracking().Where(e => e.CompanyId == companyId && !e.IsDeleted && e.EntryDate <= to);
        if (request.From is { } from)
            entries = entries.Where(e => e.EntryDate >= from.Date);

        var search = request.Search?.Trim();
        if (!string.IsNullOrEmpty(search))
        {
            // A lower-cased substring of the entry number, the document number or the
            // description finds the entry.
            var term = search.ToLower();
            entries = entries.Where(e => e.EntryNumber.ToLower().Contains(term) ||
                (e.ReferenceNumber != null && e.ReferenceNumber.ToLower().Contains(term)) ||
                e.Description.ToLower().Contains(term));
        }

        // Assets are read first, so the rows can be tagged with how the ledger sees
        // them without a join back to the journal.
        var assetIds = await _context.FixedAssets.AsNoTracking()
            .Where(a => a.CompanyId == companyId).Select(a => a.Id).ToListAsync(ct);

        // The kind filter takes the asset ids, which is why they are read before this point.
        if (!string.IsNullOrEmpty(request.Kind))
            entries = OfKind(entries, request.Kind, assetIds);

        // Counted over the filtered query before the cap, so it reports every matching entry.
        var total = await entries.CountAsync(ct);
        var assetSet = assetIds.ToHashSet();

        // Newest first by date, then by creation time within a day. At most 3000 rows come back,
        // while the total counts every match, so the total can be larger than the row count.
        var page = await entries.OrderByDescending(e => e.EntryDate).ThenByDescending(e => e.CreatedOn)
            .Take(3000)
            .Select(e => new
            {
                e.Id, e.EntryDate, e.EntryNumber, e.ReferenceNumber,
                e.EntryType, e.ReferenceType, e.ReferenceId, e.Description,
            }).ToListAsync(ct);

        var tagged = page.Select(e => new
        {
            e.Id, e.EntryDate, e.EntryNumber, e.ReferenceNumber, e.Description, e.ReferenceType, e.ReferenceId,
            Kind = JournalKinds.Of(e.EntryType, e.ReferenceType, e.ReferenceId is { } referenced && assetSet.Contains(referenced), e.Description),
        }).ToList();

        // An entry's amount is what its debit lines put on the book.
        var ids = tagged.Select(e => e.Id).ToList();
        // Only the page's entries are summed, and deleted lines are left out. An entry with no
        // live lines gets the default amount.
        var lines = _context.JournalEntryLines.AsNoTracking().Where(l => ids.Contains(l.JournalEntryId) && !l.IsDeleted);
        var amounts = await lines.GroupBy(l => l.JournalEntryId)
            .Select(g => new { EntryId = g.Key, Debit = g.Sum(l => l.DebitAmount) })
            .ToDictionaryAsync(x => x.EntryId, x => x.Debit, ct);

        // The documents behind the entries of the page.
        var documents = await LedgerDocuments.ByIdAsync(
            _context, companyId, tagged.Select(e => e.ReferenceId), ct);

        // Loaded once and shared by every row.
        var names = await LedgerDocuments.ShowNamesAsync(_context, companyId, ct);
        var rows = tagged.Select(e => new JournalEntryRowDto(
            e.Id, e.EntryDate, e.EntryNumber, e.ReferenceNumber, e.Kind,
            LedgerDocuments.Describe(
                e.Description,
                e.ReferenceId is { } refId ? documents.GetValueOrDefault(refId) : null,
                names),
            amounts.GetValueOrDefault(e.Id),
            e.ReferenceType,
            e.ReferenceId)).ToList();

        return Result.Success(new JournalRegisterDto(rows, total));
    }
}
