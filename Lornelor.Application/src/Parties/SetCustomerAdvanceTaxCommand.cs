/*
 * Stores a customer's advance-tax section: checks that the caller holds any of four permissions,
 * resolves the active company, loads that company's non-deleted customer, sets the normalised code
 * and saves under the caller's identity.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Sales;

namespace Lornelor.Application.Features.Parties;

/// <summary>
/// Set a customer's standing default advance-tax section.
/// Open to anyone who can create invoices, create or edit customers, or manage the company.
/// </summary>
public sealed record SetCustomerAdvanceTaxCommand(Guid CustomerId, string Section) : IRequest<Result>;

public sealed class SetCustomerAdvanceTaxCommandHandler : IRequestHandler<SetCustomerAdvanceTaxCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public SetCustomerAdvanceTaxCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db; _currentUser = currentUser;
    }

    public async Task<Result> Handle(SetCustomerAdvanceTaxCommand request, CancellationToken ct)
    {
        // Any one of the four permissions is enough; this runs before the tenant lookup, so an
        // unauthorised caller gets this message even without an active company.
        if (!_currentUser.HasPermission("CanEditCustomer") && !_currentUser.HasPermission("CanCreateCustomer")
            && !_currentUser.HasPermission("CanCreateInvoice") && !_currentUser.HasPermission("CanManageCompany"))
            return Result.Failure("You do not have permission to change a customer's advance tax.");

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        // An id from another company, or a deleted customer, yields "Customer not found" rather
        // than a change.
        var c = await _db.Customers.FirstOrDefaultAsync(x => x.Id == request.CustomerId && x.CompanyId == companyId && !x.IsDeleted, ct);
        if (c == null) return Result.Failure("Customer not found.");

        // The user id as text, else the username; the same value goes to the entity and to
        // SaveChangesAsync.
        var modifiedBy = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        c.SetAdvanceTaxSection(AdvanceTax.ToCode(AdvanceTax.FromCode(request.Section)), modifiedBy);   // normalised section code
        await _db.SaveChangesAsync(modifiedBy, ct);
        return Result.Success();
    }
}
