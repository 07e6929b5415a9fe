using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Parties;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// The part of a party's total outstanding balance that is NOT tied to any
/// sales/purchase invoice — i.e. the balance carried in from before the books.
/// </summary>
/// <remarks>
/// <paramref name="excludeVoucherId"/> is the receipt or payment being edited.
/// The records its lines link to are left out of the on-account total and
/// added back to the stored balance, so a voucher still being edited is not
/// counted twice.
/// </remarks>
public static class OpeningBalanceDue
{
    public const string Label = "Opening balance";

    public static async Task<(decimal Outstanding, DateTime? Date, decimal Due)> GetAsync(
        IApplicationDbContext context,
        Guid companyId,
        bool isAr,
        Guid partyId,
        Guid? excludeVoucherId,
        CancellationToken ct)
    {
        var entries = await Features.Parties.PartyOpenings.EntriesAsync(
            context, companyId,
            isAr ? PartyKind.Customer : PartyKind.Supplier,
            partyId, ct);

        var outstanding = entries.Sum(e => e.Item3);

        // Supplier openings come back with the opposite sign; flip them so a
        // positive figure means a balance is owed either way.
        outstanding = isAr ? outstanding : -outstanding;
        // A zero or negative opening leaves nothing due, so no date is returned.
        if (outstanding <= 0) return (0, null, 0);

        // Safe to index, because a positive sum means at least one entry came back.
        var date = entries[0].Item1;

        // The query runs only when an id is given, so the empty fallback is never matched.
        var editingId = excludeVoucherId ?? Guid.Empty;
        var lines = excludeVoucherId is null
            ? new List<(Guid? LinkedRecordId, Guid? Invoice, decimal Amount)>()
            : (await context.VoucherLines.AsNoTracking()
                .Where(l => l.VoucherId == editingId && !l.IsDeleted)
                .Select(l => new { l.LinkedRecordId, Invoice = l.SalesInvoiceId ?? l.PurchaseInvoiceId, l.Amount })
                .ToListAsync(ct))
                .Select(l => (l.LinkedRecordId, l.Invoice, l.Amount))
                .ToList();

        var editingRecords = lines
            .Where(l => l.LinkedRecordId.HasValue)
            .Select(l => l.LinkedRecordId!.Value)
            .ToList();

        // Only lines carrying both an invoice and a linked record count here.
        var invoiceSide = lines
            .Where(l => l.Invoice.HasValue && l.LinkedRecordId.HasValue)
            .Sum(l => l.Amount);

        if (isAr)
        {
            var receipts = await context.CustomerReceipts.AsNoTracking()
                .Where(r => r.CompanyId == companyId && r.CustomerId == partyId && !r.IsDeleted)
                .Select(r => new { r.Id, r.SalesInvoiceId, r.Amount })
                .ToListAsync(ct);

            // The edited voucher's own records are left out so they are not counted as on-account
            // money.
            var onAccount = receipts
                .Where(r => r.SalesInvoiceId is null && !editingRecords.Contains(r.Id))
                .Sum(r => r.Amount);

            var own = receipts
                .Where(r => editingRecords.Contains(r.Id))
                .Sum(r => r.Amount);

            // A party that is not found gives zero.
            var stored = await context.Customers.AsNoTracking()
                .Where(c => c.Id == partyId && c.CompanyId == companyId)
                .Select(c => c.OutstandingBalance)
                .FirstOrDefaultAsync(ct);

            // Summed from invoice totals minus what has been paid on each.
            var partyInvoices = await context.SalesInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId && i.CustomerId == partyId && !i.IsDeleted
                         && i.Status != DocumentStatus.Void && i.Status != DocumentStatus.Cancelled
                         && i.PaidAmount < i.TotalAmount)
                .SumAsync(i => (decimal?)(i.TotalAmount - i.PaidAmount), ct) ?? 0;

            // Adding own back undoes the edited voucher's effect on the stored balance; its
            // invoice-linked lines go on the invoice side so they do not count as uncovered.
            var uncovered = stored + own - (partyInvoices + invoiceSide);
            // Due is the smaller of the opening not yet met by on-account money and the balance no
            // open invoice explains, floored at zero. E.g. outstanding 500, on-account 200, stored
            // 1,000, own 0, open invoices 800: min(300, 200) = 200.
            var due = Math.Max(0m, Math.Min(outstanding - onAccount, uncovered));
            return (outstanding, date, Math.Round(due, 2));
        }

        var supVouchers = await context.SupplierPayments.AsNoTracking()
            .Where(p => p.CompanyId == companyId && p.SupplierId == partyId && !p.IsDeleted)
            .Select(p => new { p.Id, p.PurchaseInvoiceId, p.Amount })
            .ToListAsync(ct);

        var supOnAccount = supVouchers
            .Where(p => p.PurchaseInvoiceId is null && !editingRecords.Contains(p.Id))
            .Sum(p => p.Amount);

        var supOwn = supVouchers
            .Where(p => editingRecords.Contains(p.Id))
            .Sum(p => p.Amount);

        var supStored = await context.Suppliers.AsNoTracking()
            .Where(s => s.Id == partyId && s.CompanyId == companyId)
            .Select(s => s.OutstandingBalance)
            .FirstOrDefaultAsync(ct);

        // Same as the customer branch: invoice totals minus what has been paid.
        var supInvoices = await context.PurchaseInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && i.SupplierId == partyId && !i.IsDeleted
                     && i.Status != DocumentStatus.Void && i.Status != DocumentStatus.Cancelled
                     && i.PaidAmount < i.TotalAmount)
            .SumAsync(i => (decimal?)(i.TotalAmount - i.PaidAmount), ct) ?? 0;

        var supUncovered = supStored + supOwn - (supInvoices + invoiceSide);
        // Same clamp as the customer branch, so the result is never negative.
        var supDue = Math.Max(0m, Math.Min(outstanding - supOnAccount, supUncovered));
        return (outstanding, date, Math.Round(supDue, 2));
    }
}
