/*
 * Handles the command that adds a measurement unit. After the permission check and active company
 * lookup, it loads the names of the company's existing units and asks UnitNames.Clash whether the
 * requested name conflicts with one of them. Only when no conflict is reported is the ProductUnit
 * built and saved, and its id returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.MasterData;

/// <summary>
/// Create a measurement unit for the active company. A name that clashes
/// with an existing unit of the company is a clean failure.
/// </summary>
public record CreateUnitCommand(string Name, string? Symbol = null) : IRequest<Result<Guid>>;

public sealed class CreateUnitCommandHandler : IRequestHandler<CreateUnitCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;

    public CreateUnitCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IDeviceService deviceService)
    {
        _context = context;
        _currentUser = currentUser;
        _deviceService = deviceService;
    }

    public async Task<Result<Guid>> Handle(CreateUnitCommand request, CancellationToken cancellationToken)
    {
        if (PermissionGuard.Deny(_currentUser, "CanManageSettings", "change units") is { } denied)
            return Result.Failure<Guid>(denied);

        var company = await _context.GetActiveCompanyAsync(cancellationToken);
        if (company is null)
            return Result.Failure<Guid>("No active company for this account. Please sign in again.");

        // Names compare in .NET, not SQL.
        var clash = UnitNames.Clash(
            request.Name,
            await _context.Units
                .Where(u => u.CompanyId == company.Id && !u.IsDeleted)
                .Select(u => u.Name)
                .ToListAsync(cancellationToken));
        if (clash is not null)
            return Result.Failure<Guid>(clash);

        // Symbol is passed through unchanged, so a unit may be created with a null symbol.
        var unit = new ProductUnit(company.Id, request.Name, request.Symbol, _deviceService.DeviceId, _currentUser.Username);

        _context.Units.Add(unit);
        // Nothing reaches the database until this call, so a clash or denial leaves no trace.
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);

        return Result.Success(unit.Id);
    }
}
