/*
 * Lists the current company's landed cost documents. The handler gets the company from the tenant
 * scope, loads its non-deleted records newest first, and turns each record's stored purchases,
 * charges and allocation JSON into a DTO returned as a success result.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Inventory;

public sealed record GetLandedCostsQuery : IRequest<Result<IReadOnlyList<LandedCostDto>>>;

public sealed class GetLandedCostsQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetLandedCostsQuery, Result<IReadOnlyList<LandedCostDto>>>
{
    public async Task<Result<IReadOnlyList<LandedCostDto>>> Handle(GetLandedCostsQuery request, CancellationToken ct)
    {
        // With no company in scope, the missing-company failure is returned before any query runs.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<LandedCostDto>>();

        var costs = await db.LandedCosts.AsNoTracking()
            .Where(l => l.CompanyId == companyId && !l.IsDeleted)
            .OrderByDescending(l => l.Date)
            .ThenByDescending(l => l.CreatedOn)
            .Take(200)
            .ToListAsync(ct);

        return Result.Success<IReadOnlyList<LandedCostDto>>(
            costs.Select(l => new LandedCostDto(
                    l.Id,
                    l.DocumentNumber,
                    l.Date,
                    l.Notes,
                    System.Text.Json.JsonSerializer.Deserialize<List<LandedPurchaseDto>>(l.PurchasesJson) ?? new(),
                    LandedCharges.Read(l.ChargesJson),
                    System.Text.Json.JsonSerializer.Deserialize<List<LandedAllocation>>(l.AllocationJson) ?? new(),
                    l.Total))
                .ToList());
    }
}
