/*
 * Works out whether a return should reverse the round-off of the original sales invoice or
 * purchase bill, giving back the full round-off or zero. SalesAsync and PurchaseAsync first ask
 * TakenOnSaleAsync or TakenOnBillAsync whether an earlier document already carried a round-off. If
 * not, they load the original lines, the lines of earlier non-rejected returns and of notes, and
 * pass them with the pending quantities to IsFull. SalesLine and PurchaseLine then turn a non-zero
 * amount into a journal line on account 6101098.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Returns;

public static class ReturnRoundOff
{
    // Sub-paisa shortfalls still count as a full return.
    private const decimal Tolerance = 0.00001m;

    public static async Task<decimal> SalesAsync(
        IApplicationDbContext context, Guid invoiceId, decimal invoiceRoundOff,
        IEnumerable<(Guid productId, decimal qty)> now, CancellationToken ct)
    {
        // A zero round-off, or one already carried by an earlier return or credit note,
        // short-circuits to zero before any line query runs.
        if (invoiceRoundOff == 0m || await TakenOnSaleAsync(context, invoiceId, ct))
        {
            return 0m;
        }
        // Only positive-quantity product lines count, and lines with a ServiceId other than null
        // or Guid.Empty are skipped. So service lines never have to be returned for the invoice to
        // count as full.
        var sold = await context.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.SalesInvoiceId == invoiceId && !l.IsDeleted && l.Quantity > 0m
                && (l.ServiceId == null || l.ServiceId == Guid.Empty))
            .Select(l => new { l.ProductId, l.Quantity })
            .ToListAsync(ct);
        // Any status other than Rejected counts here, so returns still awaiting approval already
        // use up quantity.
        var returned = await context.CustomerReturns.AsNoTracking()
            .Join(context.CustomerReturnLines.AsNoTracking(), r => r.Id, l => l.CustomerReturnId, (r, l) => new { r, l })
            .Where(x => x.r.SalesInvoiceId == invoiceId && !x.r.IsDeleted && !x.l.IsDeleted
                && x.r.Status != DocumentStatus.Rejected)
            .Select(x => new { x.l.ProductId, x.l.Quantity })
            .ToListAsync(ct);
        var credited = await context.CustomerCreditNoteLines.AsNoTracking()
            .Where(l => !l.IsDeleted
                && context.CustomerCreditNotes.Any(n => n.Id == l.CustomerCreditNoteId
                    && n.SalesInvoiceId == invoiceId && !n.IsDeleted))
            .Select(l => new { l.ProductId, l.Quantity })
            .ToListAsync(ct);
        // Pending quantities are added to earlier returns and credits. For example, 10 of a
        // product sold, 4 returned earlier, 3 credited and 3 now gives 10, which is full, so the
        // whole round-off comes back.
        return IsFull(sold.Select(s => (s.ProductId, s.Quantity)),
            returned.Select(b => (b.ProductId, b.Quantity)).Concat(credited.Select(b => (b.ProductId, b.Quantity))).Concat(now))
            ? invoiceRoundOff : 0m;
    }

    public static async Task<decimal> PurchaseAsync(
        IApplicationDbContext context, Guid billId, decimal billRoundOff,
        IEnumerable<(Guid productId, decimal qty)> now, CancellationToken ct)
    {
        if (billRoundOff == 0m || await TakenOnBillAsync(context, billId, ct))
        {
            return 0m;
        }
        var bought = await context.PurchaseInvoiceLines.AsNoTracking()
            .Where(l => l.PurchaseInvoiceId == billId && !l.IsDeleted && l.Quantity > 0m)
            .Select(l => new { l.ProductId, l.Quantity })
            .ToListAsync(ct);
        var given = await context.SupplierReturns.AsNoTracking()
            .Join(context.SupplierReturnLines.AsNoTracking(), r => r.Id, l => l.SupplierReturnId, (r, l) => new { r, l })
            .Where(x => x.r.PurchaseInvoiceId == billId && !x.r.IsDeleted && !x.l.IsDeleted
                && x.r.Status != DocumentStatus.Rejected)
            .Select(x => new { x.l.ProductId, x.l.Quantity })
            .ToListAsync(ct);
        var debited = await context.SupplierDebitNoteLines.AsNoTracking()
            .Where(l => !l.IsDeleted
                && context.SupplierDebitNotes.Any(n => n.Id == l.SupplierDebitNoteId
                    && n.PurchaseInvoiceId == billId && !n.IsDeleted))
            .Select(l => new { l.ProductId, l.Quantity })
            .ToListAsync(ct);
        // Debit note lines join the supplier return lines in one list, which gives the same result
        // as the Concat in the sales path.
        given.AddRange(debited);
        return IsFull(bought.Select(b => (b.ProductId, b.Quantity)),
            given.Select(s => (s.ProductId, s.Quantity)).Concat(now))
            ? billRoundOff : 0m;
    }

// A note only proves the round-off was taken if it carries a
// non-zero amount to refund.
    public static async Task<bool> TakenOnSaleAsync(IApplicationDbContext context, Guid invoiceId, CancellationToken ct)
        => await context.CustomerReturns.AsNoTracking().Where(r => r.SalesInvoiceId == invoiceId && !r.IsDeleted
                && r.Status != DocumentStatus.Rejected && r.RoundOffAmount != 0m).AnyAsync(ct)
            || await context.CustomerCreditNotes.AsNoTracking().Where(n => n.SalesInvoiceId == invoiceId && !n.IsDeleted && n.RoundOffAmount != 0m).AnyAsync(ct);

    /// <summary>
    /// Mirrors TakenOnSaleAsync for supplier returns and debit notes: only a non-rejected,
    /// non-deleted document with a non-zero RoundOffAmount counts.
    /// </summary>
    public static async Task<bool> TakenOnBillAsync(IApplicationDbContext context, Guid billId, CancellationToken ct)
        => await context.SupplierReturns.AsNoTracking().Where(r => r.PurchaseInvoiceId == billId && !r.IsDeleted
                && r.Status != DocumentStatus.Rejected && r.RoundOffAmount != 0m).AnyAsync(ct)
            || await context.SupplierDebitNotes.AsNoTracking().Where(n => n.PurchaseInvoiceId == billId && !n.IsDeleted && n.RoundOffAmount != 0m).AnyAsync(ct);

    /// <summary>
    /// Sums quantities per product on both sides, then needs every document product to be matched.
    /// Returned products that are not on the document are ignored, and over-returns still pass. For
    /// example, 2.5 on the document and 2.49999 returned gives 2.49999 + 0.00001 &gt;= 2.5, so the
    /// result is true.
    /// </summary>
    public static bool IsFull(IEnumerable<(Guid productId, decimal qty)> onDocument,
        IEnumerable<(Guid productId, decimal qty)> returned)
    {
        var onDocMap = onDocument.GroupBy(l => l.productId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.qty));
        // A document with no countable lines is never full, so it never releases its round-off.
        if (onDocMap.Count == 0)
        {
            return false;
        }
        var retMap = returned.GroupBy(l => l.productId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.qty));
        return onDocMap.All(n => retMap.GetValueOrDefault(n.Key) + Tolerance >= n.Value);
    }

    /// <summary>
    /// A positive amount goes in the first amount slot and a negative one is negated into the
    /// second, so both slots stay non-negative. Zero yields null, so the caller adds no line.
    /// </summary>
    public static JournalLineRequest? SalesLine(decimal roundOff, string note = "Rounded off taken back")
    {
        return roundOff > 0m
            ? new JournalLineRequest("6101098", roundOff, 0m, note)
            : roundOff < 0m
                ? new JournalLineRequest("6101098", 0m, -roundOff, note)
                : null;
    }

    /// <summary>
    /// Uses the opposite slots from SalesLine, so the same sign of round-off posts to the other
    /// side for a purchase.
    /// </summary>
    public static JournalLineRequest? PurchaseLine(decimal roundOff, string note = "Rounded off taken back")
    {
        return roundOff > 0m
            ? new JournalLineRequest("6101098", 0m, roundOff, note)
            : roundOff < 0m
                ? new JournalLineRequest("6101098", -roundOff, 0m, note)
                : null;
    }
}
