/*
 * Updates a service in several steps: it checks edit permission and the active company, loads that
 * company's non-deleted service with its components, and rejects a blank or duplicate trimmed
 * name. It then removes the old components, builds new ones through ServiceCompositionHelper,
 * applies the details, and commits everything with one SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using MediatR;

namespace Lornelor.Application.Features.Services;

public sealed class UpdateServiceCommandHandler : IRequestHandler<UpdateServiceCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;

    public UpdateServiceCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IDeviceService deviceService)
    {
        _context = context;
        _currentUser = currentUser;
        _deviceService = deviceService;
    }

    public async Task<Result> Handle(UpdateServiceCommand request, CancellationToken cancellationToken)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanEditProduct", "edit services");
        if (denied != null)
            return Result.Failure(denied);
        // Two company ids are used: the TenantScope id filters the service lookup, while
        // company.Id scopes the name check and the component build.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure("No active company for this account. Please sign in again.");
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return Result.Failure("No active company for this account. Please sign in again.");
        var entity = await _context.Services
            .Include(s => s.Components)
            .FirstOrDefaultAsync(
                s => s.Id == request.Id && s.CompanyId == companyId && !s.IsDeleted,
                cancellationToken);
        if (entity is null) return Result.Failure("Service not found.");
        if (string.IsNullOrWhiteSpace(request.Name)) return Result.Failure("Service name is required.");

        var name = request.Name.Trim();
        // The service's own row is excluded, so saving an unchanged name does not count as a
        // duplicate.
        var exists = await _context.Services.AnyAsync(
            s => s.CompanyId == company.Id && s.Name == name && s.Id != entity.Id && !s.IsDeleted,
            cancellationToken);
        if (exists) return Result.Failure("A service with this name already exists.");

        // Falls back to Username when UserId is null; this string is passed as the user to every
        // change below.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // ToList takes a snapshot first, so removing components does not alter the collection
        // being iterated.
        foreach (var old in entity.Components.ToList())
            _context.ServiceComponents.Remove(old);

        var comps = await ServiceCompositionHelper.BuildComponentsAsync(
            _context,
            company.Id,
            entity.Id,
            request.Components,
            _deviceService.DeviceId,
            userId,
            cancellationToken);
        // The removals are only tracked at this point; returning early skips SaveChangesAsync, so
        // nothing is written.
        if (comps.IsFailure) return Result.Failure(comps.Error);

        entity.UpdateDetails(name, request.Description, request.SalePrice, request.IsActive, userId);
        entity.ReplaceComponents(comps.Value, userId);

        // Update sale prices for leaves.
        if (comps.Value.Count == 0)
        {
            // An empty component list makes the service a leaf, priced directly from the requested
            // SalePrice.
            entity.SetLeafSalePrice(request.SalePrice, userId);
        }
        else
        {
            // The built components are added to the context explicitly, so they are inserted on
            // save.
            foreach (var c in comps.Value)
                _context.ServiceComponents.Add(c);
        }

        await _context.SaveChangesAsync(userId, cancellationToken);
        return Result.Success();
    }
}
