/*
 * Creates a service for the active company and returns its new id. It checks the create
 * permission, resolves the company and rejects a blank name or a name already used by a
 * non-deleted service. It then adds the entity and asks ServiceCompositionHelper to turn the
 * requested children into components. Each failed check returns early with a failed Result, and
 * SaveChangesAsync runs only after every check passes.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Services;

public sealed class CreateServiceCommandHandler : IRequestHandler<CreateServiceCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;

    public CreateServiceCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IDeviceService deviceService)
    {
        _context = context;
        _currentUser = currentUser;
        _deviceService = deviceService;
    }

    public async Task<Result<Guid>> Handle(CreateServiceCommand request, CancellationToken cancellationToken)
    {
        var permissionError = PermissionGuard.Deny(_currentUser, "CanCreateProduct", "add services");
        if (permissionError is not null)
            return Result.Failure<Guid>(permissionError);

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return Result.Failure<Guid>("No active company for this account. Please sign in again.");

        if (string.IsNullOrWhiteSpace(request.Name))
            return Result.Failure<Guid>("Service name is required.");

        // The duplicate check and the stored name both use the trimmed value, so "Wash " and
        // "Wash" count as the same name.
        var name = request.Name.Trim();
        var exists = await _context.Services
            .AnyAsync(s => s.CompanyId == company.Id && s.Name == name && !s.IsDeleted, cancellationToken);
        if (exists)
            return Result.Failure<Guid>("A service with this name already exists.");

        // Auditing uses the numeric user id as a string when there is one and otherwise falls back
        // to the username.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        var entity = new Service(company.Id, name, _deviceService.DeviceId, userId);
        // Description and sale price are not passed to the constructor, so they are set right
        // after it with the same trimmed name.
        entity.UpdateDetails(name, request.Description, request.SalePrice, true, userId);
        _context.Services.Add(entity);

        // entity.Id is passed as the parent so the helper can reject a service that lists itself
        // and any link that would create a loop.
        var componentBuild = await ServiceCompositionHelper.BuildComponentsAsync(
            _context,
            company.Id,
            entity.Id,
            request.Components,
            _deviceService.DeviceId,
            userId,
            cancellationToken);

        if (componentBuild.IsFailure)
            return Result.Failure<Guid>(componentBuild.Error);

        // A negative sale price is rejected only for a service without components. With
        // components, the helper checks each child's unit price instead.
        if (componentBuild.Value.Count > 0)
            entity.ReplaceComponents(componentBuild.Value, userId);
        else if (request.SalePrice < 0)
            return Result.Failure<Guid>("Sale price cannot be negative.");

        await _context.SaveChangesAsync(userId, cancellationToken);
        return Result.Success(entity.Id);
    }
}
