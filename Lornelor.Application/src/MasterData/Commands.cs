/*
 * Handles edit commands for units and warehouses through MediatR. Each handler checks the settings
 * permission, then the active company, and loads the record only if it belongs to that company and
 * is not soft-deleted. It then applies the change through the entity's Update method, marks it
 * updated and saves with the current user's id or username. When an edit sets a warehouse as the
 * default, the warehouse handler also clears the default flag on the company's other warehouses.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.MasterData;

// ===== Units =====

public record UpdateUnitCommand(
    Guid Id,
    string Name,
    string Symbol,
    bool? IsActive) : IRequest<Result>;

public sealed class UpdateUnitCommandHandler : IRequestHandler<UpdateUnitCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public UpdateUnitCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(UpdateUnitCommand request, CancellationToken cancellationToken)
    {
        // The permission check runs first, so a user without CanManageSettings gets the deny
        // message before any company or database lookup.
        if (PermissionGuard.Deny(_currentUser, "CanManageSettings", "change units") is { } denyMessage)
            return Result.Failure(denyMessage);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure("No active company for this account. Please sign in again.");

        // Filtering on CompanyId makes an id from another company come back as not found rather
        // than editable.
        var unit = await _context.Units
            .FirstOrDefaultAsync(u => u.Id == request.Id && u.CompanyId == companyId && !u.IsDeleted, cancellationToken);
        if (unit == null) return Result.Failure("Unit not found.");

        unit.Update(request.Name, request.Symbol ?? string.Empty, request.IsActive, _currentUser.Username);
        MasterDataPersistence.MarkUpdated(_context, unit);
        // The audit identity falls back to the username when UserId is null.
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);
        return Result.Success();
    }
}

// ===== Warehouses =====

public record UpdateWarehouseCommand(
    Guid Id,
    string Name,
    string Code,
    string Address,
    bool? IsDefault,
    bool? IsActive) : IRequest<Result>;

public sealed class UpdateWarehouseCommandHandler : IRequestHandler<UpdateWarehouseCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public UpdateWarehouseCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(UpdateWarehouseCommand request, CancellationToken cancellationToken)
    {
        if (PermissionGuard.Deny(_currentUser, "CanManageSettings", "change warehouses") is { } denyMessage)
            return Result.Failure(denyMessage);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure("No active company for this account. Please sign in again.");

        var warehouse = await _context.Warehouses
            .FirstOrDefaultAsync(w => w.Id == request.Id && w.CompanyId == companyId && !w.IsDeleted, cancellationToken);
        if (warehouse == null) return Result.Failure("Warehouse not found.");

        // Only an explicit true triggers the demotion; null or false leave other warehouses
        // untouched.
        if (request.IsDefault == true)
        {
            // Other default warehouses in the same company, excluding this one and deleted rows,
            // are loaded so their default flag can be cleared.
            var currentDefaults = await _context.Warehouses
                .Where(w => w.CompanyId == warehouse.CompanyId && w.IsDefault && w.Id != warehouse.Id && !w.IsDeleted)
                .ToListAsync(cancellationToken);
            foreach (var d in currentDefaults)
                d.Update(null, null, null, isDefault: false, null, _currentUser.Username);
        }

        // Code and Address are replaced with empty strings when null; the demoted warehouses and
        // this one are saved in the same SaveChangesAsync call.
        warehouse.Update(request.Name, request.Code ?? string.Empty, request.Address ?? string.Empty,
            request.IsDefault, request.IsActive, _currentUser.Username);
        MasterDataPersistence.MarkUpdated(_context, warehouse);
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);
        return Result.Success();
    }
}
