/*
 * Reads one asset's maintenance history for the company in tenant scope, leaving out deleted rows.
 * The handler gets the company id, runs a read-only query and maps each row to a DTO whose last
 * flag is true when a journal entry is linked.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.FixedAssets;

/// <summary>The maintenance and repair record of one fixed asset, newest first.</summary>
public sealed record GetFixedAssetMaintenanceQuery(Guid AssetId)
    : IRequest<Result<IReadOnlyList<FixedAssetMaintenanceDto>>>;

public sealed class GetFixedAssetMaintenanceQueryHandler
    : IRequestHandler<GetFixedAssetMaintenanceQuery, Result<IReadOnlyList<FixedAssetMaintenanceDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetFixedAssetMaintenanceQueryHandler(IApplicationDbContext context)
        => _context = context;

    public async Task<Result<IReadOnlyList<FixedAssetMaintenanceDto>>> Handle(
        GetFixedAssetMaintenanceQuery request, CancellationToken ct)
    {
        // With no company in scope it fails before any database query runs.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<FixedAssetMaintenanceDto>>();

        // Records on the same date are ordered by creation time, newest first. An asset id that
        // matches nothing returns an empty list, not a failure.
        var maintenance = await _context.FixedAssetMaintenances.AsNoTracking()
            .Where(m => m.CompanyId == companyId && m.FixedAssetId == request.AssetId && !m.IsDeleted)
            .OrderByDescending(m => m.Date)
            .ThenByDescending(m => m.CreatedOn)
            .Select(m => new FixedAssetMaintenanceDto(m.Id, m.FixedAssetId, m.Date, m.Description,
                m.Cost, m.Vendor, m.JournalEntryId != null))
            .ToListAsync(ct);

        return Result.Success<IReadOnlyList<FixedAssetMaintenanceDto>>(maintenance);
    }
}
