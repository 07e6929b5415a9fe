/*
 * Computes per-line tax figures for confirmed sales invoices and purchase bills, then rolls them
 * up by scenario. SalesAsync and PurchasesAsync each load document lines joined to their headers
 * into Raw records, with each line's value net of a prorated header discount. ShareAsync then
 * groups these by document and splits each header's sales tax and further tax across its lines.
 * ByScenario aggregates the resulting TaxedLine list.
 */
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Fbr;
using Lornelor.Domain.Entities;
using System.Linq.Expressions;

namespace Lornelor.Application.Features.Reporting;

/// <summary>
/// Shared tax-attribution engine. For each confirmed document line it computes:
///   * the product's current effective GST rate (a standing master-data lookup), and
///   * THAT LINE'S SHARE of the document's actual collected sales tax (weighted by line value
///     times rate) and further tax (by line value).
/// </summary>
internal static class ReportLineTaxes
{
    /// <summary>
    /// Only non-deleted invoices of the company, with a status other than 0 or 4 and inside the
    /// optional date window, contribute lines.
    /// </summary>
    public static async Task<List<TaxedLine>> SalesAsync(
        IApplicationDbContext db, Guid companyId, DateTime? from, DateTime? to, CancellationToken ct)
    {
        // Each period bound is applied only when given; a null period means EVERY confirmed
        // sale to date.
        IQueryable<SalesInvoice> invoices = db.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId && !i.IsDeleted && (int)i.Status != 0 && (int)i.Status != 4);
        if (from.HasValue)
        {
            var f = from.Value;
            invoices = invoices.Where(i => i.InvoiceDate >= f.Date);
        }
        if (to.HasValue)
        {
            var t = to.Value;
            invoices = invoices.Where(i => i.InvoiceDate <= t.Date);
        }
        // The discount is spread in proportion to line total: a 200 line on a 1,000 subtotal with
        // a 100 discount gets 200 - 200*100/1000 = 180. With no discount or a zero subtotal, the
        // line total is used unchanged, so there is no division by zero.
        var raw = await db.SalesInvoiceLines.AsNoTracking()
            .Join(invoices, line => line.SalesInvoiceId, inv => inv.Id, (line, inv) => new { line, inv })
            .Where(x => !x.line.IsDeleted)
            .Select(x => new Raw(
                x.inv.Id,
                x.inv.TaxAmount, x.inv.FurtherTaxAmount,
                x.line.ProductId, x.line.ProductCode, x.line.ProductName, x.line.Quantity,
                x.inv.SubTotal > 0m && x.inv.DiscountAmount > 0m
                    ? x.line.LineTotal - x.line.LineTotal * x.inv.DiscountAmount / x.inv.SubTotal
                    : x.line.LineTotal,
                x.line.FbrScenarioId))
            .ToListAsync(ct);
        return await ShareAsync(db, companyId, raw, ct);
    }

    public static async Task<List<TaxedLine>> PurchasesAsync(
        IApplicationDbContext db, Guid companyId, DateTime? from, DateTime? to, CancellationToken ct)
    {
        // Same projection as SalesAsync, but the headers come from
        // PurchaseReportHelpers.ConfirmedBills for the company and period.
        var raw = await db.PurchaseInvoiceLines.AsNoTracking()
            .Join(PurchaseReportHelpers.ConfirmedBills(db, companyId, from, to), line => line.PurchaseInvoiceId, bill => bill.Id, (line, bill) => new { line, bill })
            .Where(x => !x.line.IsDeleted)
            .Select(x => new Raw(
                x.bill.Id,
                x.bill.TaxAmount, x.bill.FurtherTaxAmount,
                x.line.ProductId, x.line.ProductCode, x.line.ProductName, x.line.Quantity,
                x.bill.SubTotal > 0m && x.bill.DiscountAmount > 0m
                    ? x.line.LineTotal - x.line.LineTotal * x.bill.DiscountAmount / x.bill.SubTotal
                    : x.line.LineTotal,
                x.line.FbrScenarioId))
            .ToListAsync(ct);
        return await ShareAsync(db, companyId, raw, ct);
    }

    /// <summary>
    /// A document line together with its document's header tax. Value is the line total net of
    /// the document discount, prorated over the document's subtotal.
    /// </summary>
    private sealed record Raw(
        Guid DocumentId, decimal Tax, decimal FurtherTax,
        Guid ProductId, string ProductCode, string ProductName, decimal Quantity, decimal Value,
        string ScenarioId);

    private static async Task<List<TaxedLine>> ShareAsync(
        IApplicationDbContext db, Guid companyId, List<Raw> lines, CancellationToken ct)
    {
        // A missing TaxRate falls back to the text "18%", and a rate that fails to parse becomes
        // 0. Products absent from this dictionary also read as 0 through GetValueOrDefault.
        var rates = (await db.Products.AsNoTracking()
                .Where(p => p.CompanyId == companyId)
                .Select(p => new { p.Id, p.TaxRate })
                .ToListAsync(ct))
            .ToDictionary(p => p.Id, p =>
                FbrInvoiceBuilder.TryParseRatePercent(p.TaxRate ?? "18%", out var r) ? r : 0m);

        var result = new List<TaxedLine>(lines.Count);
        foreach (var group in lines.GroupBy(l => l.DocumentId))
        {
            var sale = group.ToList();
            // All lines of a group carry the same header amounts, so the first line decides
            // whether the document was taxed; untaxed documents report a rate of 0.
            var taxable = sale[0].Tax != 0m || sale[0].FurtherTax != 0m;
            var lineSales = sale.Select(l => l.Value * rates.GetValueOrDefault(l.ProductId)).ToList();
            var saleSum = lineSales.Sum();
            var valueSum = sale.Sum(l => l.Value);
            for (var i = 0; i < sale.Count; i++)
            {
                var l = sale[i];
                // Lines of 100 and 300 at the same rate take 25% and 75%, and a zero-rated line
                // takes nothing. If every rate is zero, the split falls back to value share, then
                // to an equal split, so the header tax is always distributed in full.
                var gstShare     = saleSum  != 0m ? lineSales[i] / saleSum
                                 : valueSum != 0m ? l.Value / valueSum
                                 : 1m / sale.Count;
                // Further tax ignores rates and is split by value alone.
                var furtherShare = valueSum != 0m ? l.Value / valueSum : 1m / sale.Count;
                result.Add(new TaxedLine(
                    l.DocumentId, l.ProductId, l.ProductCode, l.ProductName, l.Quantity, l.Value,
                    taxable ? rates.GetValueOrDefault(l.ProductId) : 0m,
                    taxable,
                    l.Tax * gstShare,
                    l.FurtherTax * furtherShare,
                    l.ScenarioId));
            }
        }
        return result;
    }

    /// <summary>
    /// Groups lines by sales scenario (lines without one together), counting documents and
    /// summing value and sales tax. Descending by value.
    /// </summary>
    public static IReadOnlyList<ByScenarioRowDto> ByScenario(IEnumerable<TaxedLine> lines) =>
        lines.GroupBy(l => string.IsNullOrWhiteSpace(l.ScenarioId) ? "" : l.ScenarioId.Trim().ToUpperInvariant())
            .Select(g =>
            {
                // Ids are trimmed and upper-cased, so differently cased ids merge. Blank ids share
                // the "" key and show as "—".
                var title = g.Key.Length == 0 ? "—" : g.Key;
                var name = g.Key.Length == 0
                    ? "No scenario"
                    : FbrScenarios.Find(g.Key)?.Title ?? g.Key;
                // A document with several lines in one scenario counts once. Sums are rounded to 2
                // places, and rows are ordered by that rounded value.
                return new ByScenarioRowDto(title, name,
                    g.Select(l => l.DocumentId).Distinct().Count(),
                    decimal.Round(g.Sum(l => l.Value), 2),
                    decimal.Round(g.Sum(l => l.SalesTax), 2));
            })
            .OrderByDescending(r => r.Value)
            .ToList();
}
