/*
 * Deletes a category in the same order as the other master-data deletes. It checks the permission,
 * then the active company, then loads the category scoped to that company and skips rows marked
 * deleted. It then removes the category and saves.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.MasterData;

public sealed class DeleteCategoryCommandHandler : IRequestHandler<DeleteCategoryCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public DeleteCategoryCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(DeleteCategoryCommand request, CancellationToken cancellationToken)
    {
        // When the guard returns a message, that message becomes the failure and nothing is read
        // or written.
        var denied = PermissionGuard.Deny(_currentUser, "CanManageSettings", "change categories");
        if (denied is not null) return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure("No active company for this account. Please sign in again.");

        // Matching the id together with the company means a category owned by another company
        // counts as missing.
        var category = await _context.Categories.FirstOrDefaultAsync(
            c => c.Id == request.Id && c.CompanyId == companyId && !c.IsDeleted, cancellationToken);
        if (category is null)
            return Result.Failure("Category not found.");

        _context.Categories.Remove(category);
        // The save is tagged with the user id as a string, or with the username when there is no
        // id.
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);
        return Result.Success();
    }
}
