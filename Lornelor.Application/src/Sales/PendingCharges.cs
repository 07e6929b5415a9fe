using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Puts charges to bill on an invoice and takes them off again, so a charge is on one invoice at most.
/// </summary>
public static class PendingCharges
{
    /// <summary>
    /// Marks the given charges as billed on the invoice. Returns an error, or null on success.
    /// </summary>
    public static async Task<string?> TakeAsync(
        IApplicationDbContext db, Guid companyId, SalesInvoice invoice, IReadOnlyList<Guid> ids, string by, CancellationToken ct)
    {
        if (ids is null || ids.Count == 0) return null;

        var charges = await db.PendingCharges
            .Where(c => c.CompanyId == companyId && ids.Contains(c.Id))
            .ToListAsync(ct);
        // Counted against distinct ids, so a repeated id passes: [A, A, B] needs two charges
        // found. A missing charge or one of another customer fails the whole call.
        if (charges.Count != ids.Distinct().Count() || charges.Any(c => c.CustomerId != invoice.CustomerId))
            return "A charge to bill wasn't found for this customer. Open the invoice again.";

        // A charge already on this same invoice passes, so saving that invoice again keeps it.
        var taken = charges.FirstOrDefault(c => c.BilledInvoiceId is not null && c.BilledInvoiceId != invoice.Id);
        if (taken is not null)
            return $"The {taken.ChargeName} charge of {taken.Amount:N2} is already on another invoice.";

        // Marked only once every check has passed. Saving is left to the caller.
        foreach (var charge in charges) charge.MarkBilled(invoice.Id, by);
        return null;
    }

    /// <summary>
    /// Puts the charges on an invoice back to unbilled, so they can go on another one.
    /// </summary>
    public static async Task ReleaseAsync(IApplicationDbContext db, Guid invoiceId, string by, CancellationToken ct)
    {
        var onInvoice = await db.PendingCharges.Where(c => c.BilledInvoiceId == invoiceId).ToListAsync(ct);
        foreach (var charge in onInvoice) charge.MarkBilled(null, by);
    }
}
