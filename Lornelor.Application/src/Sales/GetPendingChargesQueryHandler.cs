/*
 * Reads one company's charge register for display, optionally narrowed to a customer and to
 * charges not yet invoiced, newest first, as PendingChargeDto rows without change tracking.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Sales;

public sealed class GetPendingChargesQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetPendingChargesQuery, Result<IReadOnlyList<PendingChargeDto>>>
{
    public async Task<Result<IReadOnlyList<PendingChargeDto>>> Handle(
        GetPendingChargesQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<PendingChargeDto>>();

        var query = db.PendingCharges
            .Where(p => p.CompanyId == companyId)
            .Include(p => p.Customer)
            .Include(p => p.BilledInvoice)
            .AsNoTracking();

        // A null CustomerId means all customers.
        if (request.CustomerId is { } customer)
        {
            query = query.Where(p => p.CustomerId == customer);
        }

        // With WaitingOnly, a charge counts as waiting while it has no billed invoice id.
        if (request.WaitingOnly)
        {
            query = query.Where(p => p.BilledInvoiceId == null);
        }

        // Rows sort by charge date, newest first, with creation time breaking ties; a charge with
        // no billed invoice gets a null invoice number.
        var rows = await query
            .OrderByDescending(p => p.ChargeDate)
            .ThenByDescending(p => p.CreatedOn)
            .Select(p => new PendingChargeDto(
                p.Id,
                p.CustomerId,
                p.Customer.Name,
                p.ChargeDate,
                p.ChargeName,
                p.Amount,
                p.Note,
                p.BilledInvoiceId,
                p.BilledInvoice != null ? p.BilledInvoice.InvoiceNumber : null))
            .ToListAsync(ct);

        return Result.Success<IReadOnlyList<PendingChargeDto>>(rows);
    }
}
