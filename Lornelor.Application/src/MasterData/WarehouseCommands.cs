/*
 * Handles the command that adds a warehouse. After the permission check and active company lookup,
 * a request marked as default first clears the default flag on the company's current defaults. The
 * new warehouse is then built, given its code, address and default flag, and saved together with
 * those changes, and its id is returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.MasterData;

/// <summary>Create a warehouse for the active company.</summary>
public record CreateWarehouseCommand(
    string Name,
    string? Code = null,
    string? Address = null,
    bool IsDefault = false) : IRequest<Result<Guid>>;

public sealed class CreateWarehouseCommandHandler : IRequestHandler<CreateWarehouseCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;

    public CreateWarehouseCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IDeviceService deviceService)
    {
        _context = context;
        _currentUser = currentUser;
        _deviceService = deviceService;
    }

    public async Task<Result<Guid>> Handle(CreateWarehouseCommand request, CancellationToken cancellationToken)
    {
        if (PermissionGuard.Deny(_currentUser, "CanManageSettings", "change warehouses") is { } denied)
            return Result.Failure<Guid>(denied);

        var company = await _context.GetActiveCompanyAsync(cancellationToken);
        if (company is null)
            return Result.Failure<Guid>("No active company for this account. Please sign in again.");

        // Only one default per company: the new one takes it, the rest are
        // demoted.
        if (request.IsDefault)
        {
            // Only non-deleted defaults of this company are loaded; a deleted warehouse keeps
            // whatever flag it had.
            var others = await _context.Warehouses
                .Where(w => w.CompanyId == company.Id && w.IsDefault && !w.IsDeleted)
                .ToListAsync(cancellationToken);
            foreach (var w in others)
                w.Update(null, null, null, false, null, _currentUser.Username);
        }

        var warehouse = new Warehouse(company.Id, request.Name, _deviceService.DeviceId, _currentUser.Username);
        // Update runs even when Code and Address are null, so the request's IsDefault is always
        // applied. With IsDefault false, no other warehouse is touched, and the company's existing
        // default stays.
        warehouse.Update(null, request.Code, request.Address, request.IsDefault, null, _currentUser.Username);

        _context.Warehouses.Add(warehouse);
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);

        return Result.Success(warehouse.Id);
    }
}
