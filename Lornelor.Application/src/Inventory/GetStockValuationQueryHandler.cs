/*
 * Reports the active company's stock valuation method and whether the company holds any live,
 * non-zero stock, reading without entity tracking. The tenant is resolved first, and a missing
 * company returns a failure before any query runs.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Inventory;

/// <summary>
/// The company's method and the settings guard.
/// </summary>
public sealed class GetStockValuationQueryHandler
    : IRequestHandler<GetStockValuationQuery, Result<StockValuationDto>>
{
    private readonly IApplicationDbContext _db;

    public GetStockValuationQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<StockValuationDto>> Handle(
        GetStockValuationQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<StockValuationDto>();
        }

        var method = await _db.Companies
            .AsNoTracking()
            .Where(c => c.Id == companyId)
            .Select(c => c.InventoryValuationMethod)
            .FirstOrDefaultAsync(ct);

        // Soft-deleted rows and zero quantities don't count, but negative quantities do.
        var hasStock = await _db.ProductStocks
            .AnyAsync(s => s.CompanyId == companyId && !s.IsDeleted
                        && s.Quantity != 0, ct);

        // Any value other than Fifo is reported as weighted average, so the result is always one
        // of the two.
        var effective = method == ValuationMethod.Fifo
            ? ValuationMethod.Fifo
            : ValuationMethod.WeightedAverage;

        return Result.Success(new StockValuationDto(effective, hasStock));
    }
}
