/*
 * Builds short per-document item summaries for sales invoices, purchase invoices and customer and
 * supplier returns. ByIdAsync pulls non-deleted lines from all four line tables into one list and
 * joins each document's lines into one text. ByNumberAsync first finds a party's documents, then
 * reuses ByIdAsync and re-keys the summaries by document number. Every query is read-only and
 * untracked.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Parties;

/// <summary>
/// Carga las líneas de los documentos (facturas de venta y compra y devoluciones)
/// y las resume como "producto cantidad × precio", agrupadas por documento.
/// </summary>
public static class PartyItems
{
    /// <summary>
    /// Common shape for lines from all four tables, so a single grouping and formatting step serves
    /// them all.
    /// </summary>
    private sealed record Item(Guid DocumentId, int LineNumber, string Name, decimal Quantity, decimal UnitPrice);

    /// <summary>Resumen de ítems indexado por documento.</summary>
    public static async Task<Dictionary<Guid, string>> ByIdAsync(
        IApplicationDbContext db, IReadOnlyCollection<Guid> documentIds, CancellationToken ct)
    {
        // Empty input returns an empty dictionary without touching the database.
        if (documentIds.Count == 0)
            return [];

        // A list is used so EF Core can translate Contains into an SQL IN clause.
        var ids = documentIds.ToList();
        var items = new List<Item>();

        // The same id set is checked against each line table in turn, and matches are merged
        // regardless of which table they came from.
        items.AddRange(await db.SalesInvoiceLines.AsNoTracking()
            .Where(l => !l.IsDeleted && ids.Contains(l.SalesInvoiceId))
            .Select(l => new Item(l.SalesInvoiceId, l.LineNumber, l.ProductName, l.Quantity, l.UnitPrice))
            .ToListAsync(ct));

        items.AddRange(await db.PurchaseInvoiceLines.AsNoTracking()
            .Where(l => !l.IsDeleted && ids.Contains(l.PurchaseInvoiceId))
            .Select(l => new Item(l.PurchaseInvoiceId, l.LineNumber, l.ProductName, l.Quantity, l.UnitPrice))
            .ToListAsync(ct));

        items.AddRange(await db.CustomerReturnLines.AsNoTracking()
            .Where(l => !l.IsDeleted && ids.Contains(l.CustomerReturnId))
            .Select(l => new Item(l.CustomerReturnId, l.LineNumber, l.ProductName, l.Quantity, l.UnitPrice))
            .ToListAsync(ct));

        items.AddRange(await db.SupplierReturnLines.AsNoTracking()
            .Where(l => !l.IsDeleted && ids.Contains(l.SupplierReturnId))
            .Select(l => new Item(l.SupplierReturnId, l.LineNumber, l.ProductName, l.Quantity, l.UnitPrice))
            .ToListAsync(ct));

        // Lines are sorted by line number within each document. A document with no non-deleted
        // lines gets no entry.
        return items
            .GroupBy(i => i.DocumentId)
            .ToDictionary(g => g.Key, g => Text(g.OrderBy(i => i.LineNumber)));
    }

    /// <summary>Resumen de ítems por número de documento de una contraparte.</summary>
    public static async Task<Dictionary<string, string>> ByNumberAsync(
        IApplicationDbContext db, Guid companyId, bool isCustomer, Guid partyId, CancellationToken ct)
    {
        var docs = new List<(Guid Id, string Number)>();

        if (isCustomer)
        {
            var invoices = await db.SalesInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId && i.CustomerId == partyId)
                .Select(i => new { i.Id, i.InvoiceNumber })
                .ToListAsync(ct);

            var invoiceIds = invoices.Select(i => i.Id).ToList();

            // A return counts if it names this customer or points to one of the customer's
            // invoices, even when its own CustomerId differs.
            var returns = await db.CustomerReturns.AsNoTracking()
                .Where(r => r.CompanyId == companyId && (r.CustomerId == partyId
                    || (r.SalesInvoiceId != null && invoiceIds.Contains(r.SalesInvoiceId!.Value))))
                .Select(r => new { r.Id, r.DocumentNumber })
                .ToListAsync(ct);

            // Invoices are added before returns, so on a duplicate number the invoice's summary is
            // the one kept below.
            docs.AddRange(invoices.Select(i => (i.Id, i.InvoiceNumber)));
            docs.AddRange(returns.Select(r => (r.Id, r.DocumentNumber)));
        }
        else
        {
            var invoices = await db.PurchaseInvoices.AsNoTracking()
                .Where(i => i.CompanyId == companyId && i.SupplierId == partyId)
                .Select(i => new { i.Id, i.DocumentNumber })
                .ToListAsync(ct);

            var returns = await db.SupplierReturns.AsNoTracking()
                .Where(r => r.CompanyId == companyId && r.SupplierId == partyId)
                .Select(r => new { r.Id, r.DocumentNumber })
                .ToListAsync(ct);

            docs.AddRange(invoices.Select(i => (i.Id, i.DocumentNumber)));
            docs.AddRange(returns.Select(r => (r.Id, r.DocumentNumber)));
        }

        var byId = await ByIdAsync(db, docs.Select(d => d.Id).ToList(), ct);
        // Keys ignore case, so "F-001" and "f-001" share one entry, and TryAdd keeps the first one
        // seen.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, number) in docs)
        {
            // Documents without a summary are left out of the result.
            if (byId.TryGetValue(id, out var text))
                result.TryAdd(number, text);
        }
        return result;
    }

    /// <summary>
    /// Quantity uses invariant "0.##", so 2.50 becomes "2.5" and 3 becomes "3". The price uses N2
    /// under the current culture, so its separators can vary.
    /// </summary>
    private static string Text(IEnumerable<Item> items)
        => string.Join(", ", items.Select(i =>
            $"{i.Name} {i.Quantity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} × {i.UnitPrice:N2}"));
}
