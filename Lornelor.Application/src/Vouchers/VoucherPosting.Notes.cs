using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

// The kinds PrepareAsync does not plan itself, and the look-ups a debit or credit note rests on.
internal sealed partial class VoucherPosting
{
    /// <summary>Receivables control account: every customer's balance is kept under it.</summary>
    private const string CustomersAccountCode = "1103001";
    /// <summary>Payables control account: every supplier's balance is kept under it.</summary>
    private const string SuppliersAccountCode = "2101001";

    /// <summary>
    /// A journal voucher is planned from its lines; every other kind is a receipt or a payment of
    /// money, planned against its cash or bank account (only Receipt counts as money coming in).
    /// </summary>
    private async Task<(Plan? Plan, string? Error)> PrepareVoucherAsync(
        Guid companyId,
        VoucherKind kind,
        SaveVoucherCommand request,
        DateTime date,
        IReadOnlyDictionary<Guid, decimal> alreadyApplied,
        CancellationToken cancellationToken)
        => kind == VoucherKind.Journal
            ? await PrepareJournalAsync(companyId, request, date, cancellationToken)
            : await PrepareCashVoucherAsync(companyId, kind == VoucherKind.Receipt, request, date, alreadyApplied, cancellationToken);

    /// <summary>The ledger account a customer's note posts to, once the customer is known to this company.</summary>
    private async Task<(ChartOfAccount? Account, string? Error)> ResolveCustomerAsync(
        Guid companyId, Guid? customerId, CancellationToken cancellationToken)
    {
        if (customerId is not { } id || id == Guid.Empty) return (null, "Choose the customer.");
        var known = await _context.Customers.AsNoTracking()
            .AnyAsync(c => c.Id == id && c.CompanyId == companyId && !c.IsDeleted, cancellationToken);
        if (!known) return (null, "Customer not found.");
        return await ControlAccountAsync(companyId, CustomersAccountCode, cancellationToken);
    }

    /// <summary>The ledger account a supplier's note posts to, once the supplier is known to this company.</summary>
    private async Task<(ChartOfAccount? Account, string? Error)> ResolveSupplierAsync(
        Guid companyId, Guid? supplierId, CancellationToken cancellationToken)
    {
        if (supplierId is not { } id || id == Guid.Empty) return (null, "Choose the supplier.");
        var known = await _context.Suppliers.AsNoTracking()
            .AnyAsync(s => s.Id == id && s.CompanyId == companyId && !s.IsDeleted, cancellationToken);
        if (!known) return (null, "Supplier not found.");
        return await ControlAccountAsync(companyId, SuppliersAccountCode, cancellationToken);
    }

    private async Task<(ChartOfAccount? Account, string? Error)> ControlAccountAsync(
        Guid companyId, string code, CancellationToken cancellationToken)
    {
        var account = await _context.ChartOfAccounts.AsNoTracking()
            .FirstOrDefaultAsync(a => a.CompanyId == companyId && a.Code == code && !a.IsDeleted, cancellationToken);
        return account is null
            ? (null, $"Account {code} isn't in your chart of accounts. Add it first.")
            : (account, null);
    }

    /// <summary>
    /// A note cancels whole documents: each invoice (customer side) or bill (supplier side) chosen
    /// must belong to the company, be confirmed, be dated on or before the note, and be taken for
    /// exactly what is still open on it. What this same note once put against a document counts
    /// as open again, as on an edit that is reversed before it is saved.
    /// </summary>
    private async Task<(List<PlannedAllocation>? Allocations, string? Error)> RequireCompleteAllocationsAsync(
        Guid companyId,
        IReadOnlyList<VoucherAllocationInput> requested,
        ChartOfAccount party,
        DateTime date,
        IReadOnlyDictionary<Guid, decimal> alreadyApplied,
        CancellationToken cancellationToken)
    {
        var customer = party.Code == CustomersAccountCode;
        var (items, error) = CleanAllocations(requested, customer ? "invoice" : "bill", allowNone: true);
        if (items is null) return (null, error);

        var ids = items.Select(a => a.InvoiceId).ToList();
        var documents = customer
            ? await _context.SalesInvoices.AsNoTracking()
                .Where(i => ids.Contains(i.Id) && i.CompanyId == companyId && !i.IsDeleted)
                .Select(i => new { i.Id, Number = i.InvoiceNumber, Date = i.InvoiceDate, i.Status, i.TotalAmount, i.PaidAmount })
                .ToListAsync(cancellationToken)
            : await _context.PurchaseInvoices.AsNoTracking()
                .Where(i => ids.Contains(i.Id) && i.CompanyId == companyId && !i.IsDeleted)
                .Select(i => new { i.Id, Number = i.DocumentNumber, Date = i.InvoiceDate, i.Status, i.TotalAmount, i.PaidAmount })
                .ToListAsync(cancellationToken);

        var planned = new List<PlannedAllocation>(items.Count);
        foreach (var item in items)
        {
            var document = documents.FirstOrDefault(d => d.Id == item.InvoiceId);
            if (document is null)
                return (null, customer ? "One of the chosen invoices was not found." : "One of the chosen bills was not found.");
            if (document.Status is DocumentStatus.Draft or DocumentStatus.Cancelled)
                return (null, $"{document.Number} is not confirmed, so a note can't be set against it.");
            if (document.Date.Date > date.Date)
                return (null, $"{document.Number} is dated after the note ({document.Date:dd MMM yyyy}).");

            var open = document.TotalAmount - document.PaidAmount + alreadyApplied.GetValueOrDefault(document.Id);
            if (item.Amount != open)
                return (null, $"{document.Number} has {open:N2} open; a note cancels the whole of it.");

            planned.Add(new PlannedAllocation(document.Id, document.Number, item.Amount)
            {
                InvoiceType = customer ? DocumentReferenceType.SalesInvoice : DocumentReferenceType.PurchaseInvoice,
            });
        }
        return (planned, null);
    }

    /// <summary>
    /// The stock a note moves back: the cost of the goods on the invoice (taken back by a credit
    /// note) or on the bill (given back by a debit note), in the share of the document the note
    /// cancels. Null when the document carried no goods.
    /// </summary>
    private async Task<(decimal Amount, Guid InvoiceId)?> NoteGoodsAsync(
        Guid companyId, VoucherKind kind, PlannedAllocation allocation, CancellationToken cancellationToken)
    {
        decimal cost, total;
        if (allocation.SalesInvoiceId is { } salesId && kind == VoucherKind.CreditNote)
        {
            var invoice = await _context.SalesInvoices.AsNoTracking()
                .Where(i => i.Id == salesId && i.CompanyId == companyId)
                .Select(i => new { i.CostOfGoodsSold, i.TotalAmount })
                .FirstOrDefaultAsync(cancellationToken);
            if (invoice is null) return null;
            (cost, total) = (invoice.CostOfGoodsSold, invoice.TotalAmount);
        }
        else if (allocation.PurchaseInvoiceId is { } billId && kind == VoucherKind.DebitNote)
        {
            var bill = await _context.PurchaseInvoices.AsNoTracking()
                .FirstOrDefaultAsync(i => i.Id == billId && i.CompanyId == companyId, cancellationToken);
            if (bill is null) return null;
            (cost, total) = (bill.CostOfGoods, bill.TotalAmount);
        }
        else
        {
            return null;
        }

        if (cost <= 0 || total <= 0) return null;
        var amount = Math.Round(cost * Math.Min(1m, allocation.Amount / total), 2);
        return amount > 0 ? (amount, allocation.InvoiceId) : null;
    }
}
