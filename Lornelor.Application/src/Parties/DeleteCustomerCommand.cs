/*
 * Deletes one customer of the active company and reports the outcome as a Result. The handler
 * checks the CanDeleteCustomer permission before any database access, takes the company from
 * TenantScope, loads the undeleted customer matching both Id and company, removes it, and saves
 * with the user id or, failing that, the username.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Parties;

/// <summary>Removes a customer from master data.</summary>
public record DeleteCustomerCommand(Guid Id) : IRequest<Result>, IAffectsDashboardStats;

public sealed class DeleteCustomerCommandHandler : IRequestHandler<DeleteCustomerCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public DeleteCustomerCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(DeleteCustomerCommand request, CancellationToken cancellationToken)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanDeleteCustomer", "delete customers");
        if (denied != null) return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return Result.Failure("No active company for this account. Please sign in again.");

        // Matching CompanyId as well means an Id from another company, or an already deleted
        // customer, gives "Customer not found." and nothing is removed.
        var customer = await _context.Customers
            .FirstOrDefaultAsync(c => c.Id == request.Id && c.CompanyId == companyId && !c.IsDeleted, cancellationToken);

        if (customer == null)
            return Result.Failure("Customer not found.");

        _context.Customers.Remove(customer);
        await _context.SaveChangesAsync(_currentUser.UserId?.ToString() ?? _currentUser.Username, cancellationToken);
        return Result.Success();
    }
}
