using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Records a charge to bill against a customer. The charge waits on the customer, unbilled, until it is
/// put on an invoice.
/// </summary>
public sealed record SavePendingChargeCommand(Guid CustomerId, DateTime Date, string ChargeName, decimal Amount, string? Note)
    : IRequest<Result<Guid>>;

/// <summary>
/// Saves one charge to bill for a customer of the current company. Every check runs before any
/// write, so a refusal leaves nothing saved.
/// </summary>
public sealed class SavePendingChargeCommandHandler(IApplicationDbContext db, ICurrentUserService user, IDeviceService device)
    : IRequestHandler<SavePendingChargeCommand, Result<Guid>>
{
    public async Task<Result<Guid>> Handle(SavePendingChargeCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(user, "CanCreateInvoice", "record charges to bill");
        if (denied is not null) return Result.Failure<Guid>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<Guid>();

        var options = await CompanyOptions.LoadAsync(db, companyId, ct);
        if (!options.Features.PendingCharges)
            return Result.Failure<Guid>("Charges to bill are switched off in Company Settings › Sales.");

        if (request.Amount <= 0) return Result.Failure<Guid>("Enter the amount of the charge.");

        // Only a charge set up in Company Settings › Sales is saved, so what is on an invoice is easy to
        // tell apart and report.
        var definition = (options.Features.BillChargeList ?? [])
            .FirstOrDefault(d => string.Equals(d.Name.Trim(), request.ChargeName?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (definition is null)
            return Result.Failure<Guid>("Choose one of the bill charges set up in Company Settings › Sales.");

        // The customer must belong to this company and not be deleted, so a charge never lands on
        // another company's customer.
        if (!await db.Customers.AnyAsync(c => c.Id == request.CustomerId && c.CompanyId == companyId && !c.IsDeleted, ct))
            return Result.Failure<Guid>("Customer not found.");

        var by = user.UserId?.ToString() ?? user.Username;
        // The name is saved as written in the settings, not as typed, and the amount is rounded to
        // cents: 12.345 becomes 12.34. Only the date part is kept.
        var charge = new PendingCharge(companyId, request.CustomerId, request.Date.Date, definition.Name.Trim(), Math.Round(request.Amount, 2), request.Note, device.DeviceId, by);
        db.PendingCharges.Add(charge);
        await db.SaveChangesAsync(by, ct);
        return Result.Success(charge.Id);
    }
}
