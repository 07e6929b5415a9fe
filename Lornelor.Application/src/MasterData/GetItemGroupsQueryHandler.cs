using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.MasterData;

/// <summary>
/// The item groups that products are filed under — each one a stock item or a
/// service — with how many products use it.
/// </summary>
public sealed class GetItemGroupsQueryHandler
    : IRequestHandler<GetItemGroupsQuery, Result<IReadOnlyList<ItemGroupDto>>>
{
    private readonly IApplicationDbContext context;

    public GetItemGroupsQueryHandler(IApplicationDbContext context) => this.context = context;

    public async Task<Result<IReadOnlyList<ItemGroupDto>>> Handle(GetItemGroupsQuery request, CancellationToken ct)
    {
        // Every query below filters on this company, so stop before touching data if there isn't
        // one.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<ItemGroupDto>>();

        // How many products use each group (free text on the product, matched
        // to the lookup by name) — counted in the database, not by loading
        // every product's item group into memory — merged by trimmed name so
        // "Game " and "Game" don't count apart, keeping one capitalisation.
        var counts = await context.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.ItemGroup != null)
            .GroupBy(p => p.ItemGroup!)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToListAsync(ct);
        // Merges counts by trimmed name, ignoring case, e.g. "Game " 3 and "game" 2 give 5 under
        // one key.
        var used = counts
            .GroupBy(g => g.Key.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Count), StringComparer.OrdinalIgnoreCase);

        // Deleted groups are left out, but inactive ones are still listed with their flag.
        var groups = await context.ItemGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId && !g.IsDeleted)
            .ToListAsync(ct);

        // false sorts before true, so goods come first; a group no product uses shows 0.
        IReadOnlyList<ItemGroupDto> list = groups
            .OrderBy(g => g.IsService).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new ItemGroupDto(
                g.Id, g.Name, g.IsService, g.Description, g.IsActive,
                used.GetValueOrDefault(g.Name)))
            .ToList();

        return Result.Success(list);
    }
}
