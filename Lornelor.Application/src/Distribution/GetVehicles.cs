/*
 * Lists the current company's non-deleted vehicles, optionally only active ones, as display
 * records ordered by number. The handler first loads the vehicles, then loads the company's
 * warehouse and cost-centre names into two id-to-name dictionaries and fills each record's name
 * fields from them in memory. With no company in scope it returns a failure before any query runs.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Distribution;

/// <summary>A vehicle/pool with its warehouse and cost centre denormalised for display.</summary>
public sealed record VehicleDto(
    Guid Id, string Number, string? Name, string? DriverName, string? DriverPhone,
    Guid? WarehouseId, string? WarehouseName, Guid? CostCentreId, string? CostCentreName, bool IsActive)
{
    /// <summary>For the picker: "TK-1 · Demo Pool".</summary>
    public string Label => Name is null ? Number : $"{Number} · {Name}";
    /// <summary>
    /// Overriding ToString makes any text formatting of the record show the label rather than the
    /// record's default member listing.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// ActiveOnly defaults to false, so a bare query also returns inactive vehicles.
/// </summary>
public sealed record GetVehiclesQuery(bool ActiveOnly = false) : IRequest<Result<IReadOnlyList<VehicleDto>>>;

public sealed class GetVehiclesQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetVehiclesQuery, Result<IReadOnlyList<VehicleDto>>>
{
    public async Task<Result<IReadOnlyList<VehicleDto>>> Handle(GetVehiclesQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<VehicleDto>>();

        var query = db.Vehicles.AsNoTracking().Where(v => v.CompanyId == companyId && !v.IsDeleted);
        if (request.ActiveOnly) query = query.Where(v => v.IsActive);

        // The ordering is done in the database, and the record list below keeps it.
        var vehicles = await query.OrderBy(v => v.Number).ToListAsync(ct);

        // Warehouse/cost-centre names, denormalised in memory to avoid a join + cross-DbContext navigation.
        var warehouses = await db.Warehouses.AsNoTracking().Where(w => w.CompanyId == companyId)
            .ToDictionaryAsync(w => w.Id, w => w.Name, ct);
        var centres = await db.CostCentres.AsNoTracking().Where(c => c.CompanyId == companyId)
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        // A null id, or an id with no match in this company's dictionary, gives a null name rather
        // than a failure.
        var dtos = vehicles.Select(v => new VehicleDto(
            v.Id, v.Number, v.Name, v.DriverName, v.DriverPhone,
            v.WarehouseId, v.WarehouseId is { } wid ? warehouses.GetValueOrDefault(wid) : null,
            v.CostCentreId, v.CostCentreId is { } cid ? centres.GetValueOrDefault(cid) : null,
            v.IsActive)).ToList();

        return Result.Success<IReadOnlyList<VehicleDto>>(dtos);
    }
}
