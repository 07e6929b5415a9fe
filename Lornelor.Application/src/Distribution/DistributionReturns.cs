/*
 * Loads one company's customer returns and credit notes dated in the half-open range from ≤ date <
 * to, and turns each into a CameBack with customer, invoice, net value and per-product lines that
 * share that net. Headers and lines come from separate queries. The lines are grouped by document
 * id and matched to the headers in memory.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Distribution;

// Φάση 4 — Επιστροφή Είδους από πελάτη (CameBack). Για κάθε αποδεκτή CustomerReturn / CustomerCreditNote.
internal static class DistributionReturns
{
    public static async Task<List<CameBack>> LoadAsync(IApplicationDbContext db, Guid companyId, DateTime from, DateTime to, CancellationToken ct)
    {
        // Net is total minus tax minus round-off. Cancelled returns are skipped, while credit
        // notes are filtered only by company, deletion flag and date.
        var returns = await db.CustomerReturns.AsNoTracking()
            .Where(r => r.CompanyId == companyId && !r.IsDeleted && r.Status != DocumentStatus.Cancelled && r.ReturnDate >= from && r.ReturnDate < to)
            .Select(r => new { r.Id, r.CustomerId, r.SalesInvoiceId, Net = r.TotalAmount - r.TaxAmount - r.RoundOffAmount })
            .ToListAsync(ct);
        var notes = await db.CustomerCreditNotes.AsNoTracking()
            .Where(n => n.CompanyId == companyId && !n.IsDeleted && n.CreditDate >= from && n.CreditDate < to)
            .Select(n => new { n.Id, n.CustomerId, n.SalesInvoiceId, Net = n.Amount - n.TaxAmount - n.RoundOffAmount })
            .ToListAsync(ct);

        // Lines are selected by their parent's company and date alone, but only lines whose parent
        // header survived the filters above are ever read through the lookup.
        var retLineAll = await db.CustomerReturnLines.AsNoTracking()
            .Where(l => db.CustomerReturns.Any(r => r.Id == l.CustomerReturnId && r.CompanyId == companyId && r.ReturnDate >= from && r.ReturnDate < to))
            .Select(l => new { Id = l.CustomerReturnId, l.ProductId, l.Quantity, l.LineTotal }).ToListAsync(ct);
        // A lookup yields an empty sequence for a missing key, so a header without lines gets an
        // empty line list.
        var returnLines = retLineAll.ToLookup(l => l.Id);
        var noteLineAll = await db.CustomerCreditNoteLines.AsNoTracking()
            .Where(l => db.CustomerCreditNotes.Any(n => n.Id == l.CustomerCreditNoteId && n.CompanyId == companyId && n.CreditDate >= from && n.CreditDate < to))
            .Select(l => new { Id = l.CustomerCreditNoteId, l.ProductId, l.Quantity, l.LineTotal }).ToListAsync(ct);
        var noteLines = noteLineAll.ToLookup(l => l.Id);

        var fromReturns = returns.Select(r => new CameBack(r.CustomerId, r.SalesInvoiceId, r.Net,
            Build(returnLines[r.Id].Select(l => (l.ProductId, l.Quantity, l.LineTotal)), r.Net)));
        var fromNotes = notes.Select(n => new CameBack(n.CustomerId, n.SalesInvoiceId, n.Net,
            Build(noteLines[n.Id].Select(l => (l.ProductId, l.Quantity, l.LineTotal)), n.Net)));
        // Returns come first, then credit notes, in query order.
        return fromReturns.Concat(fromNotes).ToList();
    }

    // Το net κατανέμεται σε κάθε γραμμή ανά αναλογία του LineTotal της στη συνολική
    // αξία της επιστροφής/πιστωτικού.
    internal static List<CameBackLine> Build(IEnumerable<(Guid ProductId, decimal Quantity, decimal LineTotal)> lines, decimal net)
    {
        var arr = lines.ToList();
        var gross = arr.Sum(l => l.LineTotal);
        return arr.Select(l => new CameBackLine(l.ProductId, l.Quantity, gross > 0 ? Math.Round(l.LineTotal * net / gross, 2) : 0m)).ToList();
    }
}
