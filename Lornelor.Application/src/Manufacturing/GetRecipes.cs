/*
 * Answers a recipe-list query for the current company by loading its non-deleted recipes, ordered
 * by name and limited to active ones unless inactive ones are requested. It then collects every
 * product each recipe references, as output or component, and fetches their code, name and cost
 * price. Each recipe's material cost is priced from current stock averages, falling back to the
 * product's cost price.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Manufacturing;

public sealed record GetRecipesQuery(bool IncludeInactive = false) : IRequest<Result<IReadOnlyList<RecipeDto>>>;

public sealed class GetRecipesQueryHandler : IRequestHandler<GetRecipesQuery, Result<IReadOnlyList<RecipeDto>>>
{
    private readonly IApplicationDbContext _db;
    public GetRecipesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<RecipeDto>>> Handle(GetRecipesQuery request, CancellationToken ct)
    {
        // Without a company in scope the handler stops before any query and returns the scope's
        // missing-company failure.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<RecipeDto>>();

        var recipes = await _db.Recipes.AsNoTracking()
            .Where(r => r.CompanyId == companyId && !r.IsDeleted && (request.IncludeInactive || r.IsActive))
            .OrderBy(r => r.Name)
            .ToListAsync(ct);

        // Load the products referenced by any recipe so we can display names/codes.
        var ids = recipes.Select(r => r.ProductId)
            .Concat(recipes.SelectMany(r => ManufacturingStore.Components(r.ComponentsJson).Select(c => c.ProductId)))
            .Distinct().ToList();
        var products = await _db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Code, p.Name, p.CostPrice })
            .ToDictionaryAsync(p => p.Id, ct);

        // Valuation by the moving-average cost of the stock currently held;
        // the product's cost price is only a fallback when there is none.
        var averages = await _db.ProductStocks.AsNoTracking()
            .Where(s => s.CompanyId == companyId && !s.IsDeleted && s.Quantity > 0 && ids.Contains(s.ProductId))
            .GroupBy(s => s.ProductId)
            .Select(g => new { ProductId = g.Key, Cost = g.Sum(s => s.Quantity * s.AverageCost) / g.Sum(s => s.Quantity) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Cost, ct);

        // Only stock rows with positive quantity feed the average, so its divisor is never zero.
        // For example, rows of 10 at 2 and 30 at 4 give (20 + 120) / 40 = 3.5. A missing or
        // non-positive average falls back to cost price, and an unknown product costs 0.
        decimal ComponentUnitCost(Guid id)
        {
            if (averages.TryGetValue(id, out var avg) && avg > 0) return avg;
            return products.GetValueOrDefault(id)?.CostPrice ?? 0;
        }

        var dtos = recipes.Select(r =>
        {
            var comps = ManufacturingStore.Components(r.ComponentsJson);
            // An output product that was not found leaves p null, so its code and name become
            // empty strings.
            products.TryGetValue(r.ProductId, out var p);
            return new RecipeDto(
                r.Id, r.Name, r.ProductId,
                ProductCode: p?.Code ?? "",
                ProductName: p?.Name ?? "",
                r.OutputQuantity, comps, r.LabourCost, r.OverheadCost, r.Notes, r.IsActive,
                // Planned material cost = waste-grossed component quantities
                // × unit cost.
                Math.Round(comps.Sum(c => c.WithWaste * ComponentUnitCost(c.ProductId)), 2));
        }).ToList();

        return Result.Success<IReadOnlyList<RecipeDto>>(dtos);
    }
}
