using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Server-side paged list for the Returns &amp; credit notes page. Both sources (SalesReturn doc-series
/// credit notes and legacy IsOldReturn rows) are projected to <see cref="CreditNoteRows.Row"/>
/// and narrowed by <c>CreditNoteRows.Narrow</c>.
/// Ordering date-desc, createdOn tie-break.
/// Whole-filtered-set Count applies the identical predicates.
/// </summary>
public sealed class GetCustomerCreditNotesQueryHandler : IRequestHandler<GetCustomerCreditNotesQuery, Result<IReadOnlyList<CustomerCreditNoteDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetCustomerCreditNotesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<IReadOnlyList<CustomerCreditNoteDto>>> Handle(GetCustomerCreditNotesQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<CustomerCreditNoteDto>>();

        // Out-of-range paging is coerced, not rejected: Take 0 becomes 1, Take 10000 becomes 5000,
        // and a negative Skip becomes 0.
        var take = Math.Clamp(request.Take, 1, 5000);
        var skip = Math.Max(0, request.Skip);
        // The list and the count both call Narrow with the same inputs, so the grid total and the
        // rows use identical predicates.
        var (fromNotes, oldReturns) = CreditNoteRows.Narrow(_context, companyId, request.CustomerId, request.Search, request.Filters);

        // Pushdown ORDER BY date,createdOn and take skip+take from each source, then sort the union in memory and slice the page.
        var fromNotesTail = await fromNotes
            .OrderByDescending(x => x.Date).ThenByDescending(x => x.CreatedOn)
            .Take(skip + take)
            .ToListAsync(cancellationToken);

        // A null oldReturns means only doc-series notes are listed. Each source fetches skip+take
        // rows because the requested page may come entirely from either one. For example, skip 200
        // and take 100 read up to 300 rows from each source, merge up to 600, and keep positions
        // 200–299.
        var oldTail = oldReturns is null
            ? []
            : await oldReturns
                .OrderByDescending(x => x.Date).ThenByDescending(x => x.CreatedOn)
                .Take(skip + take)
                .ToListAsync(cancellationToken);

        // This in-memory sort must use the same keys as the database sort. Otherwise the rows
        // fetched from each source would not cover the page.
        return Result.Success<IReadOnlyList<CustomerCreditNoteDto>>(fromNotesTail
            .Concat(oldTail)
            .OrderByDescending(x => x.Date).ThenByDescending(x => x.CreatedOn)
            .Skip(skip)
            .Take(take)
            .Select(x => new CustomerCreditNoteDto(
                x.Id, x.DocumentNumber, x.CustomerId, x.CustomerName, x.Amount, x.Date, x.Reason, x.Memo,
                x.InvoiceNumber, x.FbrInvoiceNumber, x.IsOldReturn))
            .ToList());
    }
}

/// <summary>Whole filtered set (same predicates) so the grid total matches the data exactly.</summary>
public sealed class CountCustomerCreditNotesQueryHandler : IRequestHandler<CountCustomerCreditNotesQuery, Result<int>>
{
    private readonly IApplicationDbContext _context;

    public CountCustomerCreditNotesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<int>> Handle(CountCustomerCreditNotesQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<int>();

        var (fromNotes, oldReturns) = CreditNoteRows.Narrow(_context, companyId, request.CustomerId, request.Search, request.Filters);
        // The two sources are counted separately and the counts are added. A null oldReturns adds
        // nothing.
        var total = await fromNotes.CountAsync(cancellationToken);
        if (oldReturns is not null)
            total += await oldReturns.CountAsync(cancellationToken);
        return Result.Success(total);
    }
}
