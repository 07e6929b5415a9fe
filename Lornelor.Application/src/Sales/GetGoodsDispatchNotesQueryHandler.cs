/*
 * Loads the current company's goods dispatch notes that are not soft-deleted, newest dispatch date
 * first, and returns them as DTOs. The query left-joins customers so that a note whose customer
 * row is missing still appears, named "Customer". The database query projects rows into an
 * anonymous shape, and the mapping to GoodsDispatchNoteDto then runs in memory, where a display
 * text is derived from the status.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

public sealed class GetGoodsDispatchNotesQueryHandler : IRequestHandler<GetGoodsDispatchNotesQuery, Result<IReadOnlyList<GoodsDispatchNoteDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetGoodsDispatchNotesQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<IReadOnlyList<GoodsDispatchNoteDto>>> Handle(GetGoodsDispatchNotesQuery request, CancellationToken cancellationToken)
    {
        // Without a company id the handler returns the missing-company result before the database
        // is queried, so no notes are read.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<GoodsDispatchNoteDto>>();

        // Ordering is applied before the join and Take, so the limit keeps the most recent notes.
        // Notes with the same dispatch date are ordered by document number, descending.
        var rows = await (
                from g in _context.GoodsDispatchNotes.AsNoTracking()
                    .Where(g => g.CompanyId == companyId && !g.IsDeleted)
                    .OrderByDescending(g => g.DispatchedDate).ThenByDescending(g => g.DocumentNumber)
                join c in _context.Customers.AsNoTracking() on g.CustomerId equals c.Id into cj
                from c in cj.DefaultIfEmpty()
                select new
                {
                    g.Id,
                    g.DocumentNumber,
                    CustomerName = c != null ? c.Name : "Customer",
                    g.TotalAmount,
                    g.DispatchedDate,
                    g.Status
                })
            .Take(request.Take)
            .ToListAsync(cancellationToken);

        // Every status other than Cancelled gets the text "Confirmed".
        return Result.Success<IReadOnlyList<GoodsDispatchNoteDto>>(rows.Select(n => new GoodsDispatchNoteDto(
                n.Id,
                n.DocumentNumber,
                n.CustomerName,
                n.TotalAmount,
                n.DispatchedDate,
                n.Status,
                n.Status == DocumentStatus.Cancelled ? "Cancelled" : "Confirmed"))
            .ToList());
    }
}
