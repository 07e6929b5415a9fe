/*
 * Removes an unbilled charge after checking the user's invoice permission and the current company,
 * finding the charge only within that company, refusing it if billed, then flagging it deleted and
 * saving under the acting user.
 */
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Sales;

/// <summary>Takes a charge to bill off the customer's slip — only while it is still unbilled.</summary>
public sealed record DeletePendingChargeCommand(Guid Id) : IRequest<Result>;

public sealed class DeletePendingChargeCommandHandler(IApplicationDbContext db, ICurrentUserService user)
    : IRequestHandler<DeletePendingChargeCommand, Result>
{
    public async Task<Result> Handle(DeletePendingChargeCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(user, "CanCreateInvoice", "remove charges to bill");
        if (denied is not null) return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        // Matching on CompanyId as well as Id means another company's charge reads as not found.
        var charge = await db.PendingCharges.FirstOrDefaultAsync(c => c.Id == request.Id && c.CompanyId == companyId, ct);
        if (charge is null) return Result.Failure("Not found.");
        // PendingCharges.ReleaseAsync clears BilledInvoiceId again, making the charge removable.
        if (charge.BilledInvoiceId is not null)
            return Result.Failure("That charge is on an invoice. Take it off the invoice first.");

        // The user id as text is used, or the username when there is no id.
        var by = user.UserId?.ToString() ?? user.Username;
        // The row is kept and only flagged, not removed.
        charge.IsDeleted = true;
        await db.SaveChangesAsync(by, ct);
        return Result.Success();
    }
}
