/*
 * Updates a category. It applies the settings permission check and requires an active company. It
 * then loads the category only within that company, ignoring rows marked deleted. The request
 * values are applied through the entity's Update method, and the category is passed to
 * MasterDataPersistence.MarkUpdated before the save.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.MasterData;

public sealed class UpdateCategoryCommandHandler : IRequestHandler<UpdateCategoryCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public UpdateCategoryCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(UpdateCategoryCommand request, CancellationToken cancellationToken)
    {
        // A denial message from the guard ends the request before any lookup.
        var denied = PermissionGuard.Deny(_currentUser, "CanManageSettings", "change categories");
        if (denied is not null) return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure("No active company for this account. Please sign in again.");

        // A category from another company, or one marked deleted, produces "Category not found."
        var category = await _context.Categories.FirstOrDefaultAsync(
            c => c.Id == request.Id && c.CompanyId == companyId && !c.IsDeleted, cancellationToken);
        if (category is null)
            return Result.Failure("Category not found.");

        // A null description is stored as an empty string. The name and the nullable IsActive pass
        // through unchanged, with the username.
        category.Update(request.Name, request.Description ?? string.Empty, request.IsActive, _currentUser.Username);
        MasterDataPersistence.MarkUpdated(_context, category);
        // The save receives the user id as a string, falling back to the username.
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);
        return Result.Success();
    }
}
