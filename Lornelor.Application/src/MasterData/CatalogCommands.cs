/*
 * Handles the command that adds a brand. The handler checks the CanManageSettings permission,
 * resolves the active company, builds the Brand with the device id and the caller's username, then
 * saves it and returns the new id. Each check that fails returns a failed Result before anything
 * is added to the context.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.MasterData;

/// <summary>
/// Create a product brand for the active company.
/// </summary>
public record CreateBrandCommand(string Name, string? Description = null) : IRequest<Result<Guid>>;

public sealed class CreateBrandCommandHandler : IRequestHandler<CreateBrandCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;

    public CreateBrandCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IDeviceService deviceService)
    {
        _context = context;
        _currentUser = currentUser;
        _deviceService = deviceService;
    }

    public async Task<Result<Guid>> Handle(CreateBrandCommand request, CancellationToken cancellationToken)
    {
        // Deny gives back a message only when the permission is missing; the non-null pattern
        // binds that text and returns it as the failure.
        if (PermissionGuard.Deny(_currentUser, "CanManageSettings", "change brands") is { } denied)
            return Result.Failure<Guid>(denied);

        var company = await _context.GetActiveCompanyAsync(cancellationToken);
        if (company is null)
            return Result.Failure<Guid>("No active company for this account. Please sign in again.");

        var brand = new Brand(company.Id, request.Name, _deviceService.DeviceId, _currentUser.Username);
        // The description is applied through Update only when it has visible text, with null for
        // the other arguments, so a blank description leaves the brand as constructed.
        if (!string.IsNullOrWhiteSpace(request.Description))
            brand.Update(null, request.Description, null, _currentUser.Username);

        _context.Brands.Add(brand);
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);

        return Result.Success(brand.Id);
    }
}
