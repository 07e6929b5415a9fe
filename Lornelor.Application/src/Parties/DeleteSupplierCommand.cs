/*
 * Deletes one supplier of the active company and reports the outcome as a Result. Permission
 * CanDeleteSupplier is checked first, then the company id comes from TenantScope; the undeleted
 * supplier with that Id and company is loaded, removed and saved under the user id, or the
 * username when there is none.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Parties;

/// <summary>Removes a supplier from master data.</summary>
public record DeleteSupplierCommand(Guid Id) : IRequest<Result>, IAffectsDashboardStats;

public sealed class DeleteSupplierCommandHandler : IRequestHandler<DeleteSupplierCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public DeleteSupplierCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(DeleteSupplierCommand request, CancellationToken cancellationToken)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanDeleteSupplier", "delete suppliers");
        if (denied != null) return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure("No active company for this account. Please sign in again.");

        // A supplier of another company, or one already marked IsDeleted, is not found here, so
        // the handler returns "Supplier not found." without saving.
        var supplier = await _context.Suppliers
            .FirstOrDefaultAsync(s => s.Id == request.Id && s.CompanyId == companyId && !s.IsDeleted, cancellationToken);

        if (supplier == null)
            return Result.Failure("Supplier not found.");

        _context.Suppliers.Remove(supplier);
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);
        return Result.Success();
    }
}
