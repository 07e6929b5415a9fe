/*
 * Deletes a unit of measure, but only if no live product in the same company still names it. After
 * the permission and company checks, it loads the unit scoped to the company and counts matching
 * products. It removes the unit and saves only when that count is zero.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.MasterData;

public sealed class DeleteUnitCommandHandler : IRequestHandler<DeleteUnitCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public DeleteUnitCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(DeleteUnitCommand request, CancellationToken cancellationToken)
    {
        // A non-null guard result is the refusal text and ends the request at once.
        var denied = PermissionGuard.Deny(_currentUser, "CanManageSettings", "change units");
        if (denied is not null) return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure("No active company for this account. Please sign in again.");

        var entity = await _context.Units.FirstOrDefaultAsync(
            u => u.Id == request.Id && u.CompanyId == companyId && !u.IsDeleted, cancellationToken);
        if (entity is null)
            return Result.Failure("Unit not found.");

        // Don't orphan items that still reference this unit. (UnitOfMeasure is
        // stored as free text, so match it by name, ignoring case.)
        var lower = entity.Name.ToLower();
        // Both sides are lowercased, so a unit named "Kg" matches products storing "KG" or "kg".
        // Products marked deleted, products of other companies and products with no unit are not
        // counted.
        var inUse = await _context.Products.CountAsync(
            p => p.CompanyId == companyId && !p.IsDeleted
                 && p.UnitOfMeasure != null && p.UnitOfMeasure.ToLower() == lower,
            cancellationToken);
        // The count shapes the message: 1 gives "1 item uses the unit Kg", 3 gives "3 items use
        // the unit Kg". The unit is left unchanged.
        if (inUse > 0)
            return Result.Failure($"{inUse} item{(inUse == 1 ? " uses" : "s use")} the unit {entity.Name}. Switch it off (untick Active) instead: it then isn't offered for new items.");

        _context.Units.Remove(entity);
        // Saves under the user id as text, falling back to the username.
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);
        return Result.Success();
    }
}
