/*
 * Updates a brand for the signed-in user. After the permission and active-company checks, it loads
 * the brand scoped to that company, excluding rows marked deleted. The request values are then
 * applied through the entity's Update method. MasterDataPersistence.MarkUpdated runs on the same
 * context before the changes are saved.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.MasterData;

public sealed class UpdateBrandCommandHandler : IRequestHandler<UpdateBrandCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public UpdateBrandCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(UpdateBrandCommand request, CancellationToken cancellationToken)
    {
        // The permission check and its action text match the brand delete handler.
        var denied = PermissionGuard.Deny(_currentUser, "CanManageSettings", "change brands");
        if (denied is not null) return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure("No active company for this account. Please sign in again.");

        var brand = await _context.Brands.FirstOrDefaultAsync(
            b => b.Id == request.Id && b.CompanyId == companyId && !b.IsDeleted, cancellationToken);
        if (brand is null)
            return Result.Failure("Brand not found.");

        // A null description becomes an empty string. Name and the nullable IsActive go to the
        // entity unchanged, along with the username.
        brand.Update(request.Name, request.Description ?? string.Empty, request.IsActive, _currentUser.Username);
        // Called after the entity has been changed and before the save.
        MasterDataPersistence.MarkUpdated(_context, brand);
        // Saves with the user id as text, or the username when the id is null.
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);
        return Result.Success();
    }
}
