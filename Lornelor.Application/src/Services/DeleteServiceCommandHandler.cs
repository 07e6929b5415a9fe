/*
 * Deletes one service of the current company once the delete permission is granted. It refuses
 * when any non-deleted component record names the service as a child. Otherwise it removes the
 * service's own component rows and then the service, and saves with the user id or username for
 * auditing.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Services;

public sealed class DeleteServiceCommandHandler : IRequestHandler<DeleteServiceCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public DeleteServiceCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(DeleteServiceCommand request, CancellationToken cancellationToken)
    {
        var permissionError = PermissionGuard.Deny(_currentUser, "CanDeleteProduct", "delete services");
        if (permissionError is not null)
            return Result.Failure(permissionError);

        // The company comes from TenantScope here, not from the database lookup the create handler
        // uses.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure("No active company for this account. Please sign in again.");

        // Components are loaded with Include so the loop below can remove them. A service of
        // another company or one already deleted reads as not found.
        var entity = await _context.Services
            .Include(s => s.Components)
            .FirstOrDefaultAsync(
                s => s.Id == request.Id && s.CompanyId == companyId && !s.IsDeleted,
                cancellationToken);

        if (entity is null)
            return Result.Failure("Service not found.");

        // This check is not filtered by company. Any live link that uses this service as a child
        // blocks the delete.
        var usedInComposites = await _context.ServiceComponents
            .AnyAsync(c => c.ChildServiceId == entity.Id && !c.IsDeleted, cancellationToken);

        if (usedInComposites)
            return Result.Failure("This service is used as a child of another service. Remove it from composites first.");

        // The loop runs over a copy because removing a component may change entity.Components
        // while it is being enumerated.
        foreach (var component in entity.Components.ToList())
            _context.ServiceComponents.Remove(component);

        _context.Services.Remove(entity);
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);
        return Result.Success();
    }
}
