/*
 * Handles the general ledger query for the current company and returns its journal lines as ledger
 * rows. It joins journal lines to their entries, keeps rows that are not deleted and fall in the
 * optional date range, and can narrow them to one account. After loading, it fetches the documents
 * the entries reference and the company's names, and gives both to the description builder for
 * each row.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Accounting;

public sealed class GetGeneralLedgerQueryHandler : IRequestHandler<GetGeneralLedgerQuery, Result<IReadOnlyList<LedgerLineDto>>>
{
    private readonly IApplicationDbContext _context;
    public GetGeneralLedgerQueryHandler(IApplicationDbContext context) { _context = context; }

    public async Task<Result<IReadOnlyList<LedgerLineDto>>> Handle(GetGeneralLedgerQuery request, CancellationToken cancellationToken)
    {
        // With no company in scope the handler stops at once and returns the missing-company
        // failure, so no query runs.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<LedgerLineDto>>();
        // A missing bound becomes the earliest or latest DateTime, leaving that side of the range
        // open; a given bound keeps only its date part.
        var fromDate = request.From?.Date ?? DateTime.MinValue;
        var toDate = request.To?.Date ?? DateTime.MaxValue;

        // Lines and entries must both have IsDeleted false; ReferenceNumber falls back to
        // EntryNumber when it is null.
        var query = _context.JournalEntryLines.AsNoTracking()
            .Join(_context.JournalEntries.AsNoTracking(), l => l.JournalEntryId, j => j.Id, (l, j) => new { l, j })
            .Where(x => x.j.CompanyId == companyId && !x.l.IsDeleted && !x.j.IsDeleted
                        && x.j.EntryDate >= fromDate && x.j.EntryDate <= toDate)
            .Select(x => new
            {
                x.j.EntryDate,
                ReferenceNumber = x.j.ReferenceNumber ?? x.j.EntryNumber,
                x.l.AccountCode,
                x.l.AccountName,
                x.l.DebitAmount,
                x.l.CreditAmount,
                x.j.Description,
                x.j.ReferenceId
            });

        // A null or empty code means rows for every account are returned.
        if (!string.IsNullOrEmpty(request.AccountCode))
        {
            query = query.Where(x => x.AccountCode == request.AccountCode);
        }

        // Rows on the same date are ordered by the reference number chosen above.
        var results = await query.OrderBy(x => x.EntryDate).ThenBy(x => x.ReferenceNumber).ToListAsync(cancellationToken);

        // Documents are looked up once for all loaded rows by their reference ids, not once per
        // row.
        var documents = await LedgerDocuments.ByIdAsync(_context, companyId, results.Select(x => x.ReferenceId), cancellationToken);
        var names = await LedgerDocuments.ShowNamesAsync(_context, companyId, cancellationToken);

        // A row with no ReferenceId, or whose document is missing from the lookup, passes null as
        // its document.
        return Result.Success<IReadOnlyList<LedgerLineDto>>(results.Select(x => new LedgerLineDto(
            x.EntryDate,
            x.ReferenceNumber,
            x.AccountCode,
            x.AccountName,
            x.DebitAmount,
            x.CreditAmount,
            LedgerDocuments.Describe(x.Description, x.ReferenceId.HasValue ? documents.GetValueOrDefault(x.ReferenceId.Value) : null, names)))
            .ToList());
    }
}
