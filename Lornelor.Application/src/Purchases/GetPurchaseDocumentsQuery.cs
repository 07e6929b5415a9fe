/*
 * Returns one page of the current company's purchase documents, merging GRN rows and bill rows
 * into a single list ordered newest first. Ties are broken by document number, descending. It
 * narrows with the same shared predicates as the count query, so a page and its total agree. A
 * missing company yields an empty success rather than a failure. Each set is fetched pre-sorted
 * and capped at skip + limit rows. The handler then merges, re-sorts and pages in memory before
 * mapping the rows to DTOs.
 */
using System.Linq.Expressions;

using MediatR;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Purchases;

public record GetPurchaseDocumentsQuery(int Limit = 20, string? Search = null, ListFilter? Filters = null, int Skip = 0, bool GrnsOnly = false) : IRequest<Result<IReadOnlyList<PurchaseDocumentDto>>>;

public sealed class GetPurchaseDocumentsQueryHandler : IRequestHandler<GetPurchaseDocumentsQuery, Result<IReadOnlyList<PurchaseDocumentDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetPurchaseDocumentsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<IReadOnlyList<PurchaseDocumentDto>>> Handle(GetPurchaseDocumentsQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Success((IReadOnlyList<PurchaseDocumentDto>)Array.Empty<PurchaseDocumentDto>());

        // A limit below 1 becomes 20, and anything above 5000 is capped. For example, 0 gives 20,
        // 50 stays 50, and 10000 gives 5000.
        var limit = request.Limit < 1 ? 20 : Math.Min(request.Limit, 5000);
        // A negative skip is treated as 0.
        var skip = Math.Max(0, request.Skip);

        var (grnRows, billRows) = PurchaseDocumentRows.Narrow(_context, companyId, request.Search, request.Filters, request.GrnsOnly);

        // Pull each document set's page separately, then merge and re-page in memory.
        var grn = grnRows is null
            ? new List<PurchaseDocumentRows.Row>()
            : await grnRows.OrderByDescending(x => x.Date)
                .ThenByDescending(x => x.DocumentNumber)
                .Take(skip + limit)
                .ToListAsync(cancellationToken);
        // Taking skip + limit rows from each set is enough: any row on the requested merged page
        // falls within the first skip + limit rows of its own set under the same ordering.
        var bills = billRows is null
            ? new List<PurchaseDocumentRows.Row>()
            : await billRows.OrderByDescending(x => x.Date)
                .ThenByDescending(x => x.DocumentNumber)
                .Take(skip + limit)
                .ToListAsync(cancellationToken);

        // With skip 40 and limit 20, each set returns up to 60 rows. Up to 120 rows are then
        // merged and sorted, 40 are skipped and 20 are kept. Memory and query cost grow with skip.
        var rows = grn
            .Concat(bills)
            .OrderByDescending(d => d.Date)
            .ThenByDescending(d => d.DocumentNumber)
            .Skip(skip)
            .Take(limit);

        return Result.Success((IReadOnlyList<PurchaseDocumentDto>)rows
            .Select(x => new PurchaseDocumentDto(x.Id, x.DocumentNumber, x.Type, x.SupplierName, x.TotalAmount, x.Date, x.Status))
            .ToList());
    }
}
