using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Purchases;

/// <summary>Page of supplier debit notes (returns), current and old returns merged and ordered
/// newest-first. The active tenant comes from the header.</summary>
public sealed record GetSupplierDebitNotesQuery(int Take = 100, string? Search = null, ListFilter? Filters = null, int Skip = 0)
    : IRequest<Result<IReadOnlyList<SupplierDebitNoteDto>>>;

/// <summary>Total of the supplier debit notes the same Search/Filters above select — the count of
/// the very rows <see cref="GetSupplierDebitNotesQueryHandler"/> lists, so the pager's "of X" is
/// exact. The active tenant comes from the header.</summary>
public sealed record CountSupplierDebitNotesQuery(string? Search = null, ListFilter? Filters = null)
    : IRequest<Result<int>>;

public sealed class GetSupplierDebitNotesQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetSupplierDebitNotesQuery, Result<IReadOnlyList<SupplierDebitNoteDto>>>
{
    public async Task<Result<IReadOnlyList<SupplierDebitNoteDto>>> Handle(
        GetSupplierDebitNotesQuery request, CancellationToken cancellationToken)
    {
        // Without an active company, the failure returns before any query runs.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<SupplierDebitNoteDto>>();

        // Take is held to 1–5000, so a zero, negative or huge page size never reaches the
        // database.
        var take = Math.Clamp(request.Take, 1, 5000);
        // A negative Skip counts as zero.
        var skip = Math.Max(0, request.Skip);

        // The narrowed query per source, kept apart so the newest rows can be pulled as far as the
        // page reaches and no further — EF translates Take to the database, so the server stops
        // sending the moment the page is filled. The footer total is a count on the same narrowed
        // queries, not this listing.
        var (current, oldReturns) = DebitNoteRows.Narrow(context, companyId, request.Search, request.Filters);
        // Either source may fill the whole page on its own, so both fetch their newest skip + take
        // rows before merging. With Skip 200 and Take 100, each pulls up to 300 rows and the
        // merged 600 are cut to rows 201–300.
        var window = skip + take;
        // This ordering must match the merge below, or rows belonging on the page could fall
        // outside a source's window.
        var current1 = await current
            .OrderByDescending(x => x.Date).ThenByDescending(x => x.DocumentNumber)
            .Take(window)
            .ToListAsync(cancellationToken);
        var old = await oldReturns
            .OrderByDescending(x => x.Date).ThenByDescending(x => x.DocumentNumber)
            .Take(window)
            .ToListAsync(cancellationToken);

        // Amounts come straight off the rows.
        var all = current1.Concat(old)
            .OrderByDescending(n => n.Date).ThenByDescending(n => n.DocumentNumber)
            .Skip(skip).Take(take)
            .Select(x => new SupplierDebitNoteDto(
                x.Id, x.DocumentNumber, x.SupplierName, x.SubTotal, x.TaxAmount, x.Amount, x.Date, x.Reason, x.Memo, x.BillNumber, x.IsOldReturn,
                x.RoundOff))
            .ToList();

        return Result.Success<IReadOnlyList<SupplierDebitNoteDto>>(all);
    }
}

public sealed class CountSupplierDebitNotesQueryHandler(IApplicationDbContext context)
    : IRequestHandler<CountSupplierDebitNotesQuery, Result<int>>
{
    public async Task<Result<int>> Handle(CountSupplierDebitNotesQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<int>();
        var (current, oldReturns) = DebitNoteRows.Narrow(context, companyId, request.Search, request.Filters);
        // Both counts use the same Narrow as the listing, so their sum matches the merged rows.
        var count = await current.CountAsync(cancellationToken);
        var oldCount = await oldReturns.CountAsync(cancellationToken);
        return Result.Success(count + oldCount);
    }
}
