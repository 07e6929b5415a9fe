/*
 * Deletes one product of the current tenant company after a permission check, and reports "not
 * found" for a product that is missing, deleted or in another company.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Products;

/// <summary>
/// The command is marked with IAffectsDashboardStats, so it can be recognised as one that changes
/// dashboard figures.
/// </summary>
public record DeleteProductCommand(Guid Id) : IRequest<Result>, IAffectsDashboardStats;

public sealed class DeleteProductCommandHandler : IRequestHandler<DeleteProductCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public DeleteProductCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(DeleteProductCommand request, CancellationToken cancellationToken)
    {
        var denied = Lornelor.Application.Common.PermissionGuard.Deny(_currentUser, "CanDeleteProduct", "delete products");
        if (denied is not null) return Result.Failure(denied);
        if (!Lornelor.Application.Common.TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure("No active company for this account. Please sign in again.");

        // The query filters by id, company and not deleted, so another company's product id cannot
        // be used to delete it.
        var product = await _context.Products
            .FirstOrDefaultAsync(p => p.Id == request.Id && p.CompanyId == companyId && !p.IsDeleted, cancellationToken);

        if (product == null) return Result.Failure("Product not found.");

        _context.Products.Remove(product);
        // The audit string is the user id when known, otherwise the username.
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);
        return Result.Success();
    }
}
