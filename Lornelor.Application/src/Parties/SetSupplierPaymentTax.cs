/*
 * Records a tax section and exemption on one supplier's payment settings within the caller's
 * company. The handler checks permissions, resolves the tenant company, loads the non-deleted
 * supplier, hands both values and the acting user to the entity, then saves.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Parties;

public sealed record SetSupplierPaymentTaxCommand(Guid SupplierId, string? Section, string? Exemption) : IRequest<Result>;

public sealed class SetSupplierPaymentTaxCommandHandler : IRequestHandler<SetSupplierPaymentTaxCommand, Result>
{
    private IApplicationDbContext _db; private ICurrentUserService _currentUser;

    public SetSupplierPaymentTaxCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    { _db = db; _currentUser = currentUser; }

    /*
        Sets the tax section and exemption on a Supplier's PAYMENT leg.
        No voucher recompute here.
    */
    public async Task<Result> Handle(SetSupplierPaymentTaxCommand request, CancellationToken ct)
    {
        // Holding any one of the three permissions is enough, and the check runs before any
        // database access.
        if (!_currentUser.HasPermission("CanEditSupplier") && !_currentUser.HasPermission("CanCreateSupplier") && !_currentUser.HasPermission("CanManageCompany"))
            return Result.Failure("You do not have permission to change a supplier's payment tax.");
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        // The company filter means a supplier Id from another company also yields "Supplier not
        // found."
        var supplier = await _db.Suppliers.FirstOrDefaultAsync(s => s.Id == request.SupplierId && s.CompanyId == companyId && !s.IsDeleted, ct);
        if (supplier is null) return Result.Failure("Supplier not found.");

        // Uses the username when no user Id is set; the same string goes to the entity and to
        // SaveChangesAsync.
        var user = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        supplier.SetPaymentTax(request.Section, request.Exemption, user);
        await _db.SaveChangesAsync(user, ct);
        return Result.Success();
    }
}
