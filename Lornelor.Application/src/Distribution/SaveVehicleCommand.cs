/*
 * Creates or updates a vehicle for the current company: a null Id adds a new one, a given Id
 * changes the existing one. The handler checks permission, company scope and that one of the
 * distribution features is on. It then checks that the number is unique and that the warehouse and
 * cost centre are valid. Every failed check returns a failure result before anything is written;
 * only a missing vehicle on update throws.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Exceptions;

namespace Lornelor.Application.Features.Distribution;

/// <summary>Creates a vehicle -- or changes one -- for company setup.</summary>
public sealed record SaveVehicleCommand(
    Guid? Id,
    string Number,
    string Name,
    string DriverName,
    string DriverPhone,
    Guid? WarehouseId,
    Guid? CostCentreId,
    bool IsActive = true) : IRequest<Result<Guid>>;

public sealed class SaveVehicleCommandHandler : IRequestHandler<SaveVehicleCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public SaveVehicleCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device)
    {
        _db = db;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result<Guid>> Handle(SaveVehicleCommand r, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanEditCustomer", "change vehicles");
        if (denied is not null) return Result.Failure<Guid>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<Guid>();

        // Vehicles stay usable if any one of load sheets, van stock or vehicle costs is switched
        // on.
        var off = await DistributionGuard.OffAsync(_db, companyId, f => f.DistLoadSheets || f.DistVanStock || f.DistVehicleCosts, "Vehicles", ct);
        if (off is not null) return Result.Failure<Guid>(off);
        // Length is measured after trimming, so "  AB12  " passes and is saved as "AB12".
        if (string.IsNullOrWhiteSpace(r.Number) || r.Number.Trim().Length > 30)
            return Result.Failure<Guid>("Enter the vehicle's number (up to 30 letters).");
        // Numbers saved through here are upper-case, so "ab12" and "AB12" count as the same
        // vehicle.
        var number = r.Number.Trim().ToUpperInvariant();

        // Leaving out r.Id lets an edit keep its own number; on create r.Id is null, so every
        // vehicle is compared.
        if (await _db.Vehicles.AnyAsync(v => v.CompanyId == companyId && !v.IsDeleted && v.Number == number && v.Id != r.Id, ct))
            return Result.Failure<Guid>($"There is a vehicle {number} already.");

        // The warehouse must exist and must not be another vehicle's: two vehicles drawing from one warehouse is
        // how a van's stock goes wrong.
        if (r.WarehouseId is { } wid)
        {
            if (!await _db.Warehouses.AnyAsync(w => w.Id == wid && w.CompanyId == companyId && !w.IsDeleted, ct)) return Result.Failure<Guid>("Warehouse not found.");
            if (await _db.Vehicles.AnyAsync(v => v.CompanyId == companyId && !v.IsDeleted && v.WarehouseId == wid && v.Id != r.Id, ct))
                return Result.Failure<Guid>("Another vehicle uses this warehouse as its van stock. Give each vehicle its own warehouse.");
        }

        if (r.CostCentreId is { } cid && !await _db.CostCentres.AnyAsync(c => c.Id == cid && c.CompanyId == companyId, ct))
            return Result.Failure<Guid>("Cost centre not found.");

        var userId = DistributionGuard.UserId(_currentUser);

        Vehicle vehicle;
        if (r.Id is { } id)
        {
            // An unknown or deleted Id throws instead of returning a failure result.
            vehicle = await _db.Vehicles.FirstOrDefaultAsync(v => v.Id == id && v.CompanyId == companyId && !v.IsDeleted, ct)
                      ?? throw new EntityNotFoundException(nameof(Vehicle), id);
        }
        else
        {
            vehicle = new Vehicle(companyId, _device.DeviceId, userId);
            _db.Vehicles.Add(vehicle);
        }

        // Both paths end in the same Update call, so a new vehicle gets its fields the same way an
        // edited one does.
        vehicle.Update(number, r.Name, r.DriverName, r.DriverPhone, r.WarehouseId, r.CostCentreId, r.IsActive, userId);
        await _db.SaveChangesAsync(userId, ct);
        return Result.Success(vehicle.Id);
    }
}
