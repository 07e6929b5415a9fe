// The second copy that stood in VoucherPosting.CashVoucherPlan.cs, moved here as it was and kept out of the build
// (Lornelor.Application.csproj leaves out *.SecondCopy.cs; README, "Left out of the build").
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Banking;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
namespace Lornelor.Application.Features.Vouchers;

    {
        // CleanAllocations returns null items together with a message when it rejects the request.
        // That message goes straight back, and nothing is planned.
        var (items, err) = CleanAllocations(requested, "invoice", allowNone);
        if (items is null)
        {
            return (null, err);
        }

        var allocations = new List<PlannedAllocation>(items.Count);
        foreach (var item in items)
        {
            // The opening balance is picked with OpeningDues.InvoiceId in place of an invoice id.
            // OpeningAllocationAsync refuses it unless it is the only item, so when this branch
            // succeeds no other item follows.
            if (item.InvoiceId == OpeningDues.InvoiceId)
            {
                var opening = await OpeningAllocationAsync(companyId, true, customerId, customerName, items, openingFor, cancellationToken);
                if (opening.Error is not null)
                {
                    return (null, opening.Error);
                }
                allocations.Add(opening.Allocation!);
                continue;
            }
            // An invoice counts only when it belongs to this company and is not deleted. A miss on
            // any one invoice fails the whole plan.
            var invoice = await _context.Invoices.AsNoTracking()
                .FirstOrDefaultAsync(i => i.Id == item.InvoiceId && i.CompanyId == companyId && !i.IsDeleted, cancellationToken);
            if (invoice is null)
            {
                return (null, "One of the chosen invoices was not found.");
            }
            if (invoice.CustomerId != customerId)
            {
                return (null, $"{invoice.InvoiceNumber} belongs to a different customer and can't be settled here.");
            }
            if (invoice.PaymentStatus == PaymentStatus.Cancelled)
            {
                return (null, $"{invoice.InvoiceNumber} is cancelled and can't be settled.");
            }
            // TryGetValue leaves alreadyPaid at 0 when the invoice has no entry. For example, with
            // AmountDue 1000 and 300 already applied, due is 700; asking for 800 fails with "only
            // 700.00 due".
            alreadyApplied.TryGetValue(item.InvoiceId, out var alreadyPaid);
            var due = invoice.AmountDue - alreadyPaid;
            if (item.Amount > due)
            {
                return (null, $"{invoice.InvoiceNumber} is only {due:N2} due.");
            }
            allocations.Add(new PlannedAllocation(item.InvoiceId, invoice.InvoiceNumber, item.Amount));
        }
        return (allocations, null);
    }

    // This plans the opening-balance allocation for a customer when `customer` is true, and for a
    // supplier otherwise. It returns either an allocation or an error.
    private async Task<(PlannedAllocation? Allocation, string? Error)> OpeningAllocationAsync(Guid companyId, bool customer, Guid partyId, string partyName, IReadOnlyList<VoucherAllocationInput> items, (bool IsOpening, Guid? VoucherId) openingFor, CancellationToken cancellationToken)
    {
        var openingRef = customer ? OpeningDues.CustomerRef : OpeningDues.SupplierRef;
        // The opening balance must be picked alone and only once; either check failing stops the
        // plan before any database read.
        var other = items.Count(a => a.InvoiceId != OpeningDues.InvoiceId);
        if (other > 0)
        {
            return (null, "Choose the opening balance by itself: pick it or the " + (customer ? "invoices" : "bills") + ", not both.");
        }
        if (items.Count(a => a.InvoiceId == OpeningDues.InvoiceId) > 1)
        {
            return (null, "The opening balance is picked once.");
        }
        // The opening voucher is found by the side's opening reference as its number, together
        // with the party id. A cancelled voucher counts as not found.
        var voucher = await _context.Vouchers.AsNoTracking()
            .FirstOrDefaultAsync(v => v.CompanyId == companyId && !v.IsDeleted && v.Number == openingRef && v.PartyId == partyId, cancellationToken);
        if (voucher is null || voucher.IsCancelled)
        {
            return (null, "No opening balance is outstanding for " + partyName + ".");
        }
        // The balance is read from the voucher's line on an asset account for a customer, or on a
        // liability account for a supplier.
        var line = await _context.JournalLines.AsNoTracking()
            .FirstOrDefaultAsync(l => l.VoucherId == voucher.Id
                && l.Account.AccountType == (customer ? AccountType.Asset : AccountType.Liability), cancellationToken);
        if (line is null)
        {
            return (null, "The opening balance has nothing outstanding.");
        }
        // This sums what uncancelled vouchers have already put against the opening voucher. When
        // openingFor is not an opening, allocations made by openingFor.VoucherId are left out, so
        // that voucher's earlier share counts as open again. The decimal? cast makes an empty sum
        // 0.
        var applied = await _context.Allocations.AsNoTracking()
            .Where(a => a.AgainstVoucherId == voucher.Id && !a.ByVoucher.IsCancelled
                && (openingFor.IsOpening || a.ByVoucherId != openingFor.VoucherId))
            .SumAsync(a => (decimal?)a.Amount, cancellationToken) ?? 0m;
        // For a customer with a debit of 5000, a credit of 0 and 1200 applied, left is 3800. A
        // supplier uses credit minus debit instead. The result is rounded to 2 places.
        var left = customer
            ? Math.Round(line.Debit - line.Credit - applied, 2)
            : Math.Round(line.Credit - line.Debit - applied, 2);
        if (left <= 0)
        {
            return (null, "The opening balance is already fully settled.");
        }
        // items[0] is the opening item, since the checks above leave it as the only one.
        if (items[0].Amount > left)
        {
            return (null, $"The opening balance is only {left:N2} outstanding.");
        }
        return (new PlannedAllocation(OpeningDues.InvoiceId, OpeningDues.InvoiceLabel, items[0].Amount), null);
    }

    {
        // This mirrors the customer plan with "bill" in the messages and the supplier as the
        // party.
        var (items, err) = CleanAllocations(requested, "bill", allowNone);
        if (items is null)
        {
            return (null, err);
        }

        var allocations = new List<PlannedAllocation>(items.Count);
        foreach (var item in items)
        {
            if (item.InvoiceId == OpeningDues.InvoiceId)
            {
                var opening = await OpeningAllocationAsync(companyId, false, supplierId, supplierName, items, openingFor, cancellationToken);
                if (opening.Error is not null)
                {
                    return (null, opening.Error);
                }
                allocations.Add(opening.Allocation!);
                continue;
            }
            // Bills sit in the same Invoices set, marked InvoiceType.Bill. A row of any other type
            // reads as not found.
            var bill = await _context.Invoices.AsNoTracking()
                .FirstOrDefaultAsync(i => i.Id == item.InvoiceId && i.CompanyId == companyId && !i.IsDeleted, cancellationToken);
            if (bill is null || bill.Type != InvoiceType.Bill)
            {
                return (null, "One of the chosen bills was not found.");
            }
            // A bill's party is held in CustomerId, which is why that field is compared with the
            // supplier.
            if (bill.CustomerId != supplierId)
            {
                return (null, $"{bill.InvoiceNumber} belongs to a different supplier and can't be settled here.");
            }
            if (bill.PaymentStatus == PaymentStatus.Cancelled)
            {
                return (null, $"{bill.InvoiceNumber} is cancelled and can't be settled.");
            }
            // The due rule is the same as for invoices: AmountDue less what is already applied,
            // with 0 when there is no entry.
            alreadyApplied.TryGetValue(item.InvoiceId, out var alreadyPaid);
            var due = bill.AmountDue - alreadyPaid;
            if (item.Amount > due)
            {
                return (null, $"{bill.InvoiceNumber} is only {due:N2} due.");
            }
            allocations.Add(new PlannedAllocation(item.InvoiceId, bill.InvoiceNumber, item.Amount));
        }
        return (allocations, null);
    }
