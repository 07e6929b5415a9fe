/*
 * Lists the current company's fixed assets, leaving out soft-deleted assets and, unless asked,
 * disposed ones. The assets are loaded first. Then one query fetches supplier names and another
 * finds which loaded assets have posted maintenance. The three results are merged in memory into
 * DTOs, ordered by group and newest acquisition first within each group.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.FixedAssets;

public sealed class GetFixedAssetsQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetFixedAssetsQuery, Result<IReadOnlyList<FixedAssetDto>>>
{
    public async Task<Result<IReadOnlyList<FixedAssetDto>>> Handle(
        GetFixedAssetsQuery request, CancellationToken cancellationToken)
    {
        // With no company in scope, nothing is queried.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<FixedAssetDto>>();

        // Setting IncludeDisposed only drops the disposed filter; soft-deleted assets are always
        // left out.
        var assets = await context.FixedAssets
            .AsNoTracking()
            .Where(a => a.CompanyId == companyId
                        && !a.IsDeleted
                        && (request.IncludeDisposed || !a.IsDisposed))
            .OrderBy(a => a.Group).ThenByDescending(a => a.AcquisitionDate)
            .ToListAsync(cancellationToken);

        // Resolve supplier names in one round trip.
        var supplierIds = assets.Where(a => a.SupplierId is not null)
            .Select(a => a.SupplierId!.Value).Distinct().ToList();
        // When no asset has a supplier, the id list is empty and so is the dictionary.
        var suppliers = await context.Suppliers
            .AsNoTracking()
            .Where(s => supplierIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, cancellationToken);

        var assetIds = assets.Select(a => a.Id).ToList();
        // An asset counts as serviced only if it has a non-deleted maintenance record that has a
        // journal entry; this flag feeds CanDelete.
        var serviced = (await context.FixedAssetMaintenances
                .AsNoTracking()
                .Where(m => assetIds.Contains(m.FixedAssetId)
                            && !m.IsDeleted
                            && m.JournalEntryId != null)
                .Select(m => m.FixedAssetId)
                .Distinct()
                .ToListAsync(cancellationToken))
            .ToHashSet();

        // If an asset's supplier id isn't in the dictionary, its supplier name is null.
        return Result.Success<IReadOnlyList<FixedAssetDto>>(
            assets.Select(a => new FixedAssetDto(
                a.Id,
                a.Name,
                a.AcquisitionDate,
                a.Cost,
                a.UsefulLifeYears,
                a.AccumulatedDepreciation,
                a.BookValue,
                a.MonthlyDepreciation,
                a.IsDisposed,
                a.Group,
                FixedAssetGroups.Name(a.Group),
                a.Location,
                a.Department,
                a.Custodian,
                a.Code,
                a.Method,
                a.RatePercent,
                a.ResidualValue,
                a.DepreciatedThrough,
                a.DisposedOn,
                a.SupplierId is not null && suppliers.TryGetValue(a.SupplierId.Value, out var n) ? n : null,
                FixedAssetEditing.CanDelete(a, serviced.Contains(a.Id))))
                .ToList());
    }
}
