/*
 * Answers a MediatR query for the current company's stock counts. The handler resolves the company
 * through TenantScope, loads at most 200 non-deleted counts without change tracking, newest count
 * date first, and converts each one through StockCountStore.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Inventory;

public sealed record GetStockCountsQuery
    : IRequest<Result<IReadOnlyList<StockCountDto>>>;

public sealed class GetStockCountsQueryHandler
    : IRequestHandler<GetStockCountsQuery, Result<IReadOnlyList<StockCountDto>>>
{
    readonly IApplicationDbContext _db;

    public GetStockCountsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<StockCountDto>>> Handle(
        GetStockCountsQuery request,
        CancellationToken ct)
    {
        // If no company id is available, the handler returns TenantScope's failure Result before
        // any rows are read.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<StockCountDto>>();

        var companies = await _db.StockCounts.AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted)
            .OrderByDescending(c => c.CountDate)
            .ThenByDescending(c => c.CreatedOn)
            .Take(200)
            .ToListAsync(ct);

        var result = new List<StockCountDto>(companies.Count);
        // Each count is converted with its own awaited call on the shared _db, one after another,
        // so the result keeps the query's sort order.
        foreach (var company in companies)
            result.Add(await StockCountStore.ToDtoAsync(_db, company, ct));
        return Result.Success<IReadOnlyList<StockCountDto>>(result);
    }
}
