/*
 * Counts the current company's purchase documents that match a search text and list filters, as
 * the sum of two narrowed row sets: goods received notes (GRNs) and bills.
 * PurchaseDocumentRows.Narrow builds both sets, and either may come back null. A null set counts
 * as zero. When no company is in scope, the handler returns the shared missing-company failure
 * instead of a count.
 */
using System.Linq.Expressions;

using MediatR;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Purchases;

public record CountPurchaseDocumentsQuery(string? Search = null, ListFilter? Filters = null, bool GrnsOnly = false) : IRequest<Result<int>>;

public sealed class CountPurchaseDocumentsQueryHandler : IRequestHandler<CountPurchaseDocumentsQuery, Result<int>>
{
    private readonly IApplicationDbContext _context;

    public CountPurchaseDocumentsQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<int>> Handle(CountPurchaseDocumentsQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<int>();

        // Same search/filter predicates as get-purchase-documents — set-level narrowing runs once in the shared rows.
        var (grnRows, billRows) = PurchaseDocumentRows.Narrow(_context, companyId, request.Search, request.Filters, request.GrnsOnly);
        // Runs two separate COUNT queries one after the other. For example, 3 matching GRNs and 5
        // matching bills give 8. If the GRN set is null, the result is just the bill count.
        var count = (grnRows is null ? 0 : await grnRows.CountAsync(cancellationToken))
            + (billRows is null ? 0 : await billRows.CountAsync(cancellationToken));
        return Result.Success(count);
    }
}
