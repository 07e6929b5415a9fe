/*
 * Builds dated summaries of one company's load sheets for a MediatR query. The handler gets the
 * company from TenantScope and reads up to 1000 non-deleted sheets in the range. It then loads
 * vehicle, route and employee names once through LoadNames. Each sheet is mapped in memory, with
 * its invoice JSON parsed to produce totals and delivery counts.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Distribution;

public sealed record GetLoadSheetsQuery(DateTime From, DateTime To)
    : IRequest<Result<IReadOnlyList<LoadSheetSummaryDto>>>;

/// <summary>Load sheets within the tenant for a date range, newest first.</summary>
public sealed class GetLoadSheetsQueryHandler
    : IRequestHandler<GetLoadSheetsQuery, Result<IReadOnlyList<LoadSheetSummaryDto>>>
{
    private readonly IApplicationDbContext _db;

    public GetLoadSheetsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<Result<IReadOnlyList<LoadSheetSummaryDto>>> Handle(
        GetLoadSheetsQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<LoadSheetSummaryDto>>();

        // Both bounds drop their time part, and the upper bound moves to midnight of the next day,
        // so the exclusive check includes all of To's day. For example, To at 15:30 becomes the
        // next day's 00:00. If From is later than To, no sheets match.
        var from = request.From.Date;
        var to = request.To.Date.AddDays(1);

        // Sorting happens before Take(1000), so when more rows match, the newest 1000 are kept.
        var sheets = await _db.LoadSheets.AsNoTracking()
            .Where(l => l.CompanyId == companyId && !l.IsDeleted
                     && l.Date >= from && l.Date < to)
            .OrderByDescending(l => l.Date).ThenByDescending(l => l.Number)
            .Take(1000)
            .ToListAsync(ct);

        var names = await LoadNames.LoadAsync(_db, companyId, ct);
        var summaries = sheets.Select(l =>
        {
            // Invoices with any other delivery status count toward the total and the amount, but
            // not toward either status count.
            var invoices = LoadStore.Invoices(l.InvoicesJson);
            return new LoadSheetSummaryDto(
                l.Id, l.Number, l.Date,
                l.VehicleId, names.Vehicle(l.VehicleId),
                l.RouteId, names.Route(l.RouteId),
                l.SalesmanId, names.Employee(l.SalesmanId),
                l.DriverName, l.Status,
                invoices.Count,
                invoices.Sum(i => i.Amount),
                invoices.Count(i => i.Delivery == DeliveryStatus.Delivered),
                invoices.Count(i => i.Delivery is DeliveryStatus.PartlyReturned
                                               or DeliveryStatus.NotDelivered));
        }).ToList();

        return Result.Success<IReadOnlyList<LoadSheetSummaryDto>>(summaries);
    }
}

/// <summary>Vehicle (number+name and owning warehouse), route and employee names.</summary>
internal sealed record LoadNames(
    Dictionary<Guid, string> Vehicles,
    Dictionary<Guid, Guid?> VehicleWarehouses,
    Dictionary<Guid, string> Routes,
    Dictionary<Guid, string> Employees)
{
    /// <summary>
    /// A null id, or an id missing from the company's rows, gives null.
    /// </summary>
    public string? Vehicle(Guid? id) => id is { } v ? Vehicles.GetValueOrDefault(v) : null;
    public string? Route(Guid? id) => id is { } r ? Routes.GetValueOrDefault(r) : null;
    public string? Employee(Guid? id) => id is { } e ? Employees.GetValueOrDefault(e) : null;

    public static async Task<LoadNames> LoadAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        var vehicles = await db.Vehicles.AsNoTracking()
            .Where(v => v.CompanyId == companyId)
            .Select(v => new { v.Id, v.Number, v.Name, v.WarehouseId })
            .ToListAsync(ct);

        // A vehicle with a name shows as "Number · Name", and one with a null name shows only its
        // number. ToDictionary throws if two rows share an Id.
        var vehicleNames = vehicles.ToDictionary(
            v => v.Id, v => v.Name is null ? v.Number : $"{v.Number} · {v.Name}");
        var warehouses = vehicles.ToDictionary(v => v.Id, v => v.WarehouseId);

        var routes = await db.SalesRoutes.AsNoTracking()
            .Where(r => r.CompanyId == companyId)
            .ToDictionaryAsync(r => r.Id, r => r.Name, ct);

        var employees = await DistributionNames.EmployeesAsync(db, companyId, ct);

        return new LoadNames(vehicleNames, warehouses, routes, employees);
    }
}
