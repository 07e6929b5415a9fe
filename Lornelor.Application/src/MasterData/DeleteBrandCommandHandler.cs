/*
 * Deletes a brand for the signed-in user. It checks the settings permission, then finds the active
 * company, then loads the brand only if it belongs to that company and is not marked deleted. It
 * then removes the brand and saves.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.MasterData;

public sealed class DeleteBrandCommandHandler : IRequestHandler<DeleteBrandCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public DeleteBrandCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(DeleteBrandCommand request, CancellationToken cancellationToken)
    {
        // A non-null value from the guard is the denial message. It is returned as the failure
        // before any database work runs.
        var denied = PermissionGuard.Deny(_currentUser, "CanManageSettings", "change brands");
        if (denied is not null) return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure("No active company for this account. Please sign in again.");

        // Filtering on the company id means an id from another company is reported as "Brand not
        // found."
        var brand = await _context.Brands.FirstOrDefaultAsync(
            b => b.Id == request.Id && b.CompanyId == companyId && !b.IsDeleted, cancellationToken);
        if (brand is null)
            return Result.Failure("Brand not found.");

        _context.Brands.Remove(brand);
        // The save receives the user id as text, or the username when the id is null.
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);
        return Result.Success();
    }
}
