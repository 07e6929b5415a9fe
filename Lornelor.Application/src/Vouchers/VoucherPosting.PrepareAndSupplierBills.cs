using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// Voucher-side posting: the books behind a voucher, the bill doors a
/// Payment can open, and the opening balance a voucher may repay.
/// </summary>
internal sealed partial class VoucherPosting
{
    /// <summary>
    /// Builds the books behind a voucher — books lock + cost centres, then one
    /// of the five kind plans.
    /// </summary>
    public async Task<(Plan? Plan, string? Error)> PlanPrepareAsync(
        Guid companyId,
        SaveVoucherCommand request, VoucherKind kind,
        IReadOnlyDictionary<Guid, decimal> alreadyApplied,
        CancellationToken cancellationToken)
    {
        var date = request.Date.Date;
        // A default date means none was picked, so it is rejected before any lookup.
        if (date == default) return (null, "Choose the voucher date.");
        // The lock and cost centre checks run before any kind plan, so no plan is built for a
        // locked day or with a bad cost centre.
        if (await BooksLock.CheckAsync(_context, companyId, date, cancellationToken) is { } lockError)
            return (null, lockError);

        if (await CheckCostCentresAsync(companyId, request, cancellationToken) is { } costError)
            return (null, costError);

        // The fallback arm serves Receipt and Payment; only Receipt passes true.
        var (plan, error) = kind switch
        {
            VoucherKind.Journal => await PrepareJournalAsync(companyId, request, date, cancellationToken),
            VoucherKind.CreditNote or VoucherKind.DebitNote
                => await PrepareNoteAsync(companyId, kind, request, date, alreadyApplied, cancellationToken),
            VoucherKind.BankTransfer => await PrepareTransferAsync(companyId, request, date, cancellationToken),
            VoucherKind.BankChargesRecord => await PrepareClaimAsync(companyId, request, date, cancellationToken),
            _ => await PrepareCashVoucherAsync(companyId, kind == VoucherKind.Receipt,
                    request, date, alreadyApplied, cancellationToken),
        };
        if (plan is null) return (null, error);

        // CHEQUE details apply only to a Receipt, Payment or bank transfer paid
        // by cheque. The date is dropped to its day, the way a voucher date is
        // stored.
        if (kind is VoucherKind.Receipt or VoucherKind.Payment or VoucherKind.BankTransfer
            && request.PaymentMethod == VoucherPaymentMethod.Cheque)
        {
            // Copies the plan with the cheque fields set; a blank bank name is stored as null.
            plan = plan with
            {
                ChequeDate = request.ChequeDate?.Date,
                ChequeBank = string.IsNullOrWhiteSpace(request.ChequeBank) ? null : request.ChequeBank!.Trim(),
            };
        }

        return (plan, null);
    }

    // ── Bill doors ──────────────────────────────────────────────────

    /// <summary>
    /// A Payment settles its supplier’s bills one-for-one: each amount is
    /// applied to a specific purchase invoice. An opening balance being repaid
    /// comes first in the list.
    /// </summary>
    public async Task<(IReadOnlyList<PlannedAllocation>? Allocations, string? Error)> ResolveSupplierAllocationsAsync(
        Guid companyId,
        Guid supplierId, IReadOnlyList<VoucherAllocationInput> requested,
        bool allowNone,
        string supplierName, (bool For, Guid? SalesOrderId) openingFor,
        IReadOnlyDictionary<Guid, decimal> alreadyApplied,
        CancellationToken cancellationToken)
    {
        var (items, shapeError) = CleanAllocations(requested, "bill", allowNone);
        if (items is null) return (null, shapeError);

        // False marks the supplier side of the opening balance.
        var (opening, openingError) = await OpeningAllocationAsync(
            companyId, false, supplierId, supplierName, items,
            openingFor, cancellationToken);
        // A null allocation with no error means no opening line is being repaid.
        if (openingError is not null) return (null, openingError);

        // Opening being repaid is not a purchase invoice.
        items = items.Where(a => a.InvoiceId != supplierId).ToList();

        // One query loads every chosen bill; bills of another company or deleted ones are left
        // out, so they surface as not found below.
        var ids = items.Select(a => a.InvoiceId).ToList();
        var invoices = await _context.PurchaseInvoices.AsNoTracking()
            .Where(i => ids.Contains(i.Id) && i.CompanyId == companyId && !i.IsDeleted)
            .Select(i => new {
                i.Id, i.DocumentNumber, i.SupplierId, i.Status, i.TotalAmount, i.PaidAmount })
            .ToListAsync(cancellationToken);

        var planned = new List<PlannedAllocation>();
        foreach (var item in items)
        {
            var invoice = invoices.FirstOrDefault(i => i.Id == item.InvoiceId);
            if (invoice is null) return (null, "One of the chosen bills was not found.");
            if (invoice.SupplierId != supplierId)
                return (null, $"Bill {invoice.DocumentNumber} is not from {supplierName}.");
            if (invoice.Status is DocumentStatus.Draft or DocumentStatus.Cancelled)
                return (null, $"Bill {invoice.DocumentNumber} is not confirmed, so it can't be paid.");

            // On an edit, what this same payment once put against the bill will
            // be reversed and returned by the save — so it counts as available.
            var outstanding = invoice.TotalAmount - invoice.PaidAmount
                + alreadyApplied.GetValueOrDefault(invoice.Id);
            if (item.Amount > outstanding)
                return (null, $"Bill {invoice.DocumentNumber} only has {outstanding:N2} left to pay.");

            planned.Add(new PlannedAllocation(invoice.Id, invoice.DocumentNumber, item.Amount, false));
        }
        // Added after the loop so the opening line always comes first.
        if (opening is not null) planned.Insert(0, opening);

        return (planned, null);
    }

    // ── Bill claim ──────────────────────────────────────────────────

    /// <summary>
    /// Plans the Opening Balance line when a bill-door voucher is repaying it.
    /// Repaying is limited to what remains to be received or paid.
    /// </summary>
    private async Task<(PlannedAllocation? Allocation, string? Error)> OpeningAllocationAsync(
        Guid companyId,
        bool customer, Guid partyId, string partyName,
        IReadOnlyList<VoucherAllocationInput> items,
        (bool For, Guid? SalesOrderId) openingFor,
        CancellationToken cancellationToken)
    {
        // The opening line is marked by an allocation whose InvoiceId is the party's own id.
        var opening = items.FirstOrDefault(a => a.InvoiceId == partyId);
        if (opening is null || !openingFor.For) return (null, null);

        // What is still due is measured for this party, and for the given sales order when one is
        // set.
        var (_, _, due) = await OpeningBalanceDue.GetAsync(
            _context, companyId, customer, partyId, openingFor.SalesOrderId, cancellationToken);

        if (opening.Amount > due)
        {
            // With nothing due, any amount is over it, so the message says the balance is settled
            // instead of showing 0.00 left.
            if (due <= 0) return (null, partyName + "'s opening balance is already settled.");
            return (null, $"{partyName}'s opening balance only has {due:N2} left to {(customer ? "receive" : "pay")}.");
        }
        return (new PlannedAllocation(
            partyId, "Opening balance", opening.Amount, true), null);
    }
}
