/*
 * Turns a requested customer receipt split into a list of planned invoice allocations, or a reason
 * for refusing it. Requested rows are cleaned, then any opening-balance row is settled by a helper
 * and dropped from the lookup. The remaining invoices are fetched in one company-scoped query and
 * each row is checked for existence, customer, status and balance. The first failed check ends the
 * method.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Shared;

namespace Lornelor.Application.Features.Vouchers;

internal sealed partial class VoucherPosting
{
    /// <summary>
    /// Validates claimed sales invoices against the company and the customer, loads what is still
    /// open, and returns the allocation plan (opening-balance row first, if there is one).
    /// Failures come back as the reason rather than a result.
    /// </summary>
    private async Task<(IReadOnlyList<PlannedAllocation>? plan, string? failure)> SalesAllocationsAsync(
        Guid companyId, Guid customerId, string customerName,
        IReadOnlyList<VoucherAllocationInput>? requested, bool allowNone, (bool isolated, Guid? id) openingFor,
        IReadOnlyDictionary<Guid, decimal> alreadyApplied, CancellationToken cancellationToken)
    {
        var (cleaned, failure) = CleanAllocations(requested, "invoice", allowNone);
        // A null list means the cleaning step rejected the request, so its reason is returned
        // unchanged.
        if (cleaned is null)
            return (null, failure);

        var (opening, openingFailure) = await OpeningAllocationAsync(
            companyId, true, customerId, customerName, cleaned, openingFor, cancellationToken);
        if (openingFailure is not null)
            return (null, openingFailure);

        // The opening row is removed here so it is not searched for as a real invoice.
        cleaned = cleaned.Where(a => opening is null || a.InvoiceId != opening.InvoiceId).ToList();
        var ids = cleaned.Select(a => a.InvoiceId).ToList();

        // Deleted invoices and those of other companies are filtered out here, so they fail below
        // as not found.
        var invoices = await _context.SalesInvoices.AsNoTracking()
            .Where(i => ids.Contains(i.Id) && i.CompanyId == companyId && !i.IsDeleted)
            .Select(i => new
            {
                i.Id, i.InvoiceNumber, i.CustomerId, i.Status, i.TotalAmount, i.PaidAmount
            })
            .ToListAsync(cancellationToken);

        var allocationPlan = new List<PlannedAllocation>();
        foreach (var allocation in cleaned)
        {
            var invoice = invoices.FirstOrDefault(i => i.Id == allocation.InvoiceId);
            if (invoice is null)
                return (null, "One of the chosen invoices was not found.");

            if (invoice.CustomerId != customerId)
                return (null, $"Invoice {invoice.InvoiceNumber} is not for {customerName}.");

            if (invoice.Status is DocumentStatus.Draft or DocumentStatus.Cancelled)
                return (null,
                    $"Invoice {invoice.InvoiceNumber} is not confirmed, so it can't receive payments.");

            // The amount in alreadyApplied, or zero if absent, is added back. For example, total
            // 1,000, paid 600 and applied 200 leaves 600 open.
            var stillDue = invoice.TotalAmount - invoice.PaidAmount + (alreadyApplied.GetValueOrDefault(invoice.Id));

            // An amount equal to what is still due is accepted.
            if (allocation.Amount > stillDue)
                return (null, $"Invoice {invoice.InvoiceNumber} only has {stillDue:N2} left to pay.");

            allocationPlan.Add(new PlannedAllocation(invoice.Id, invoice.InvoiceNumber, allocation.Amount, false)
            );
        }
        
        // Inserting at index 0 puts the opening row ahead of the invoice rows.
        if (opening is not null)
            allocationPlan.Insert(0, opening);

        return (allocationPlan, null);
    }
}
