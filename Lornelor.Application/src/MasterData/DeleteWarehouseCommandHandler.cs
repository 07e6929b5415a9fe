/*
 * Deletes a warehouse. It first applies the settings permission check and requires an active
 * company. It then loads the warehouse only within that company, excluding rows marked deleted,
 * and finally removes the warehouse and persists the change.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.MasterData;

public sealed class DeleteWarehouseCommandHandler : IRequestHandler<DeleteWarehouseCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public DeleteWarehouseCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(DeleteWarehouseCommand request, CancellationToken cancellationToken)
    {
        // Any non-null message from the guard is passed straight back as the failure.
        var denied = PermissionGuard.Deny(_currentUser, "CanManageSettings", "change warehouses");
        if (denied is not null) return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure("No active company for this account. Please sign in again.");

        // The company filter keeps this lookup within the caller's company, so ids from other
        // companies come back as "Warehouse not found."
        var warehouse = await _context.Warehouses.FirstOrDefaultAsync(
            w => w.Id == request.Id && w.CompanyId == companyId && !w.IsDeleted, cancellationToken);
        if (warehouse is null)
            return Result.Failure("Warehouse not found.");

        _context.Warehouses.Remove(warehouse);
        // Passes the user id as text to the save, or the username when the id is null.
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);
        return Result.Success();
    }
}
