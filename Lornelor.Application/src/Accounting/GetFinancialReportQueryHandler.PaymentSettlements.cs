/*
 * Recognises invoice revenue and expense in a profit report in proportion to how much of each
 * invoice has been settled. The method keeps the given postings that fall inside the report
 * window. It then gathers settlements from two sources: payment records dated in the window, and
 * any part of an invoice's PaidAmount that no payment record accounts for. It loads the invoice
 * totals and the profit-and-loss lines of each invoice's journal entries, and adds a scaled copy
 * of those lines dated on each settlement date. The work relies on _context, _accounts, _options
 * and IsProfitAndLoss, which belong to the rest of the partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

public sealed partial class GetFinancialReportQueryHandler : IRequestHandler<GetFinancialReportQuery, Result<ReportTable>>
{
    /// <summary>
    /// Returns a new list: the window-filtered postings plus the synthetic ones, so the caller's
    /// list is never added to.
    /// </summary>
    private async Task<List<Posting>> ApplyPaymentSettlementsAsync(List<Posting> postings, Guid companyId, DateTime? from, DateTime to, CancellationToken ct)
    {
        // Plug the profit-report settlement gap with synthetic postings.
        // Revenue and expense of an invoice are recognised in proportion to
        // how much of it has been paid, as derived from the payment records
        // themselves (SupplierPayment / CustomerReceipt rows) and the
        // invoice's own PaidAmount.
        var first = from ?? DateTime.MinValue;
        // Adding a day and comparing with < makes the end date inclusive for a whole day, e.g. to
        // = 31 Mar 00:00 gives last = 1 Apr, so a receipt at 31 Mar 15:00 counts. A null from
        // means no lower bound.
        var last = to.AddDays(1);
        var postingList = postings.Where(p => p.Date >= first && p.Date < last).ToList();

        // Each receipt linked to a sales invoice and dated in the window becomes a settlement on
        // its receipt date, whatever the invoice's own date.
        var customerReceiptPairs = await _context.CustomerReceipts.AsNoTracking()
            .Where(r => r.CompanyId == companyId && !r.IsDeleted && r.SalesInvoiceId != null
                && r.ReceiptDate >= first && r.ReceiptDate < last)
            .Select(r => new { Id = r.SalesInvoiceId!.Value, r.Amount, Date = r.ReceiptDate })
            .ToListAsync(ct);
        var supplierPaymentPairs = await _context.SupplierPayments.AsNoTracking()
            .Where(r => r.CompanyId == companyId && !r.IsDeleted && r.PurchaseInvoiceId != null
                && r.PaymentDate >= first && r.PaymentDate < last)
            .Select(r => new { Id = r.PurchaseInvoiceId!.Value, r.Amount, Date = r.PaymentDate })
            .ToListAsync(ct);

        // Sales and purchase settlements share one list of (invoice id, amount, date); the Guid
        // ids keep them apart.
        var settlements = customerReceiptPairs.Select(r => (r.Id, r.Amount, r.Date))
            .Concat(supplierPaymentPairs.Select(p => (p.Id, p.Amount, p.Date)))
            .ToList();

        // Posted invoices dated in the window with any paid amount are the candidates for payments
        // that no record explains.
        var sales = await _context.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted && i.Status == DocumentStatus.Posted
                && i.InvoiceDate >= first && i.InvoiceDate < last && i.PaidAmount > 0)
            .Select(s => new { s.Id, s.PaidAmount, Date = s.InvoiceDate })
            .ToListAsync(ct);
        var bills = await _context.PurchaseInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted && i.Status == DocumentStatus.Posted
                && i.InvoiceDate >= first && i.InvoiceDate < last && i.PaidAmount > 0)
            .Select(s => new { s.Id, s.PaidAmount, Date = s.InvoiceDate })
            .ToListAsync(ct);

        var saleIds = sales.Select(s => s.Id).ToList();
        var billIds = bills.Select(s => s.Id).ToList();

        // Sums every non-deleted receipt per invoice, with no date filter, so receipts outside the
        // window still count toward explaining PaidAmount.
        var customerReceipts = (await _context.CustomerReceipts.AsNoTracking()
                .Where(r => r.SalesInvoiceId != null && saleIds.Contains(r.SalesInvoiceId.Value) && !r.IsDeleted)
                .Select(r => new { Id = r.SalesInvoiceId!.Value, r.Amount })
                .ToListAsync(ct))
            .GroupBy(r => r.Id)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Amount));

        var supplierPayments = (await _context.SupplierPayments.AsNoTracking()
                .Where(r => r.PurchaseInvoiceId != null && billIds.Contains(r.PurchaseInvoiceId.Value) && !r.IsDeleted)
                .Select(r => new { Id = r.PurchaseInvoiceId!.Value, r.Amount })
                .ToListAsync(ct))
            .GroupBy(r => r.Id)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Amount));

        // Paid amounts that no payment record explains are settled on the
        // invoice date.
        foreach (var s in sales)
        {
            // An invoice with no receipts gets 0 here, so its whole PaidAmount becomes the gap.
            // Example: PaidAmount 100 with receipts of 60 gives a gap of 40, settled on the
            // invoice date. If receipts exceed PaidAmount, the gap is negative and nothing is
            // added.
            var gap = s.PaidAmount - customerReceipts.GetValueOrDefault(s.Id);
            if (gap > 0)
                settlements.Add((s.Id, gap, s.Date));
        }
        foreach (var s in bills)
        {
            var gap = s.PaidAmount - supplierPayments.GetValueOrDefault(s.Id);
            if (gap > 0)
                settlements.Add((s.Id, gap, s.Date));
        }

        if (settlements.Count == 0)
            return postingList;

        // Invoice totals are the basis of the settled ratio.
        var invoiceIds = settlements.Select(p => p.Id).Distinct().ToList();
        var invoiceTotals = new Dictionary<Guid, decimal>();
        // Chunks keep each Contains list to at most 5000 ids per query.
        foreach (var chunk in invoiceIds.Chunk(5000))
        {
            var part = chunk.ToList();

            // An id that is in neither posted table, e.g. a receipt on a deleted invoice, gets no
            // total, and its settlements are skipped below.
            var salesTotals = await _context.SalesInvoices.AsNoTracking()
                .Where(inv => part.Contains(inv.Id) && inv.Status == DocumentStatus.Posted && !inv.IsDeleted)
                .Select(inv => new { inv.Id, inv.TotalAmount })
                .ToListAsync(ct);
            foreach (var inv in salesTotals)
                invoiceTotals[inv.Id] = inv.TotalAmount;

            var purchaseTotals = await _context.PurchaseInvoices.AsNoTracking()
                .Where(inv => part.Contains(inv.Id) && inv.Status == DocumentStatus.Posted && !inv.IsDeleted)
                .Select(inv => new { inv.Id, inv.TotalAmount })
                .ToListAsync(ct);
            foreach (var inv in purchaseTotals)
                invoiceTotals[inv.Id] = inv.TotalAmount;
        }

        // P&L lines of the invoices' own journal entries.
        var plIds = _accounts.Where(a => IsProfitAndLoss(a.AccountType)).Select(a => a.Id).ToList();
        var invoicePostings = new List<Posting>();
        // A report for one cost centre takes only that centre's lines, as its other postings are.
        var centre = _options.CostCentreId;
        // Only invoices with a known total have their lines fetched.
        foreach (var chunk in invoiceTotals.Keys.Chunk(5000))
        {
            var part = chunk.ToList();
            invoicePostings.AddRange(await (
                    from l in _context.JournalEntryLines.AsNoTracking()
                    join e in _context.JournalEntries.AsNoTracking() on l.JournalEntryId equals e.Id
                    where e.CompanyId == companyId && !e.IsDeleted && !l.IsDeleted
                        && e.ReferenceId != null && part.Contains(e.ReferenceId.Value)
                        && (e.ReferenceType == DocumentReferenceType.SalesInvoice
                            || e.ReferenceType == DocumentReferenceType.PurchaseInvoice)
                        && plIds.Contains(l.AccountId)
                        && (centre == null || l.CostCentreId == centre)
                    select new Posting(e.Id, e.EntryNumber, e.EntryDate, e.EntryType, e.Description,
                        e.ReferenceType, e.ReferenceId, e.ReferenceNumber, l.AccountId, l.AccountCode,
                        l.AccountName, l.DebitAmount, l.CreditAmount, l.Description, l.CostCentreId))
                .ToListAsync(ct));
        }

        // Each settlement recognises its share of the invoice's P&L lines on
        // the date the cash landed.
        var postingsByInvoice = invoicePostings.ToLookup(l => l.RefId!.Value);
        foreach (var (invoiceId, amount, date) in settlements)
        {
            // A missing total, or one that is zero or less, is skipped; this also avoids dividing
            // by zero.
            if (!invoiceTotals.TryGetValue(invoiceId, out var total) || total <= 0) continue;

            // The ratio is capped at 1 for each settlement. Example: 250 paid on a 1000 total
            // gives 0.25, so a line with a debit of 800 becomes 200.00.
            decimal ratio = Math.Min(1m, amount / total);
            // Every line of the query comes from an entry with a ReferenceId, so RefId in the
            // lookup always has a value.
            foreach (var post in postingsByInvoice[invoiceId])
            {
                // The record copy keeps the account, entry and reference fields and replaces only
                // the date and amounts. Each line is rounded to cents on its own, so scaled lines
                // can differ from the scaled invoice total by a cent or so.
                postingList.Add(post with
                {
                    Date = date,
                    Debit = Math.Round(post.Debit * ratio, 2, MidpointRounding.AwayFromZero),
                    Credit = Math.Round(post.Credit * ratio, 2, MidpointRounding.AwayFromZero),
                });
            }
        }

        return postingList;
    }
}
