/*
 * Computes the FED annex lines for one company and calendar month. LinesAsync loads the company's
 * undeleted products with a positive per-unit FED, then sums invoiced and returned quantities per
 * product in two grouped database queries limited to those products. It nets the two sums in
 * memory, merges lines that share a description and rate, and sorts them by description. Key gives
 * the month's yyyy-MM label.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// Rollup für den FED-Anhang einer §64-Voranmeldung: Liefermengen × F.E.D.-Satz je FBR-Position.
///
/// VERRECHNUNGSREGEL:
///   FED-Menge je Position = verkaufte STK. − rückgenommene STK. im Monat (FED-Artikel, status filter).
///   Positionen, deren Menge nach der Verrechnung 0 ist, entfallen.
///
/// Rechnungen mit Status 0 (Entwurf) oder 4 zählen nicht; Rücknahmen mit Status 4 ebenfalls nicht.
/// </summary>
internal static class FedAnnexWork
{
    public static string Key(DateTime month) => $"{month:yyyy-MM}";

    public static async Task<List<FedAnnexLine>> LinesAsync(IApplicationDbContext db,
        Guid companyId, DateTime month, CancellationToken ct)
    {
        // Builds a half-open range from the first of the month to the first of the next, so the
        // day and time of the input are ignored and December rolls into the next year.
        var from = new DateTime(month.Year, month.Month, 1);
        var to = from.AddMonths(1);

        var products = await db.Products.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.FedPerUnit > 0)
            .Select(p => new { p.Id, p.Name, p.FedPerUnit, p.FedDescription })
            .ToListAsync(ct);
        // With no FED products there is nothing to net, so both quantity queries are skipped.
        if (products.Count == 0) return [];

        var ids = products.Select(p => p.Id).ToList();

        var sold = await (from l in db.SalesInvoiceLines.AsNoTracking()
                          join i in db.SalesInvoices.AsNoTracking() on l.SalesInvoiceId equals i.Id
                          where i.CompanyId == companyId && !i.IsDeleted
                             && i.InvoiceDate >= @from && i.InvoiceDate < to
                             && i.Status != 0 && i.Status != DocumentStatus.Cancelled
                             && ids.Contains(l.ProductId) && !l.IsDeleted
                          group l by l.ProductId into g
                          select new { ProductId = g.Key, Quantity = g.Sum(x => x.Quantity) })
            .ToListAsync(ct);
        // Only cancelled returns are excluded here, so draft returns still reduce the quantity,
        // unlike draft invoices.
        var returned = await (from l in db.CustomerReturnLines.AsNoTracking()
                              join r in db.CustomerReturns.AsNoTracking() on l.CustomerReturnId equals r.Id
                              where r.CompanyId == companyId && !r.IsDeleted
                                 && r.ReturnDate >= @from && r.ReturnDate < to
                                 && r.Status != DocumentStatus.Cancelled
                                 && ids.Contains(l.ProductId) && !l.IsDeleted
                              group l by l.ProductId into g
                              select new { ProductId = g.Key, Quantity = g.Sum(x => x.Quantity) })
            .ToListAsync(ct);

        // Net quantity can go negative when returns exceed sales, and only exact zeros are
        // dropped. Two products with the same description and rate, netting 10−3=7 and 5, give one
        // line of 12.
        return products
            .Select(p => (
                Description: string.IsNullOrWhiteSpace(p.FedDescription) ? p.Name : p.FedDescription!,
                p.FedPerUnit,
                Qty: (sold.FirstOrDefault(s => s.ProductId == p.Id)?.Quantity ?? 0)
                   - (returned.FirstOrDefault(r => r.ProductId == p.Id)?.Quantity ?? 0)))
            .Where(x => x.Qty != 0)
            .GroupBy(x => (x.Description, x.FedPerUnit))
            .Select(g => new FedAnnexLine(g.Key.Description, g.Sum(x => x.Qty), 0m, g.Key.FedPerUnit))
            .OrderBy(l => l.Description)
            .ToList();
    }
}
