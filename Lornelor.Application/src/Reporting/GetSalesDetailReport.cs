/*
 * Builds the sales detail report by loading posted, non-deleted invoice lines in a date window,
 * narrowed by optional product, brand, warehouse and customer filters. It then reloads every line
 * of the matched invoices to weight each line by line total times its product's tax rate. Each
 * row's tax is the invoice header tax split by that weight share, and its subtotal has the header
 * discount removed in proportion. Brand and warehouse names come from company-scoped lookups, and
 * rows sort newest first, then by invoice number and product code.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Reporting;

/// <summary>Sales Detail Report (Reports → Department Reports): every posted sale
/// line with its tax — date, invoice, customer, product, brand, warehouse, qty,
/// taxable amount and computed tax.</summary>
public record GetSalesDetailQuery(
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    Guid? ProductId = null,
    Guid? BrandId = null,
    Guid? WarehouseId = null,
    Guid? CustomerId = null) : IRequest<Result<IReadOnlyList<SalesDetailRowDto>>>;

public sealed class GetSalesDetailQueryHandler : IRequestHandler<GetSalesDetailQuery, Result<IReadOnlyList<SalesDetailRowDto>>>
{
    /// <summary>
    /// Every query here bypasses global query filters, so company and soft-delete scoping must be
    /// written into each query by hand.
    /// </summary>
    private readonly IApplicationDbContext _db;
    public GetSalesDetailQueryHandler(IApplicationDbContext db) => _db = db;

    /// <summary>Tax rate in percent from a tax column value ("18%", "18", "0").
    /// Delegates to the FBR parser so behaviour is identical everywhere.</summary>
    internal static decimal Rate(string? taxRate)
        => Lornelor.Application.Features.Fbr.FbrInvoiceBuilder.TryParseRatePercent(taxRate ?? "18%", out var r) ? r : decimal.Zero;

    public async Task<Result<IReadOnlyList<SalesDetailRowDto>>> Handle(GetSalesDetailQuery request, CancellationToken ct)
    {
        var companyId = _db.CompanyId;
        // With no FromDate, the window starts one month before today's UTC date.
        var f = request.FromDate ?? DateTime.UtcNow.Date.AddMonths(-1);
        // The end bound is exclusive one day past ToDate, so a ToDate of the 10th takes every
        // invoice before midnight of the 11th.
        var t = (request.ToDate ?? DateTime.UtcNow.Date).AddDays(1);

        // One row per posted invoice line.
        var lines = await (
            from l in _db.SalesInvoiceLines.IgnoreQueryFilters()
            join inv in _db.SalesInvoices.IgnoreQueryFilters() on l.SalesInvoiceId equals inv.Id
            from p in _db.Products.IgnoreQueryFilters().Where(p => p.Id == l.ProductId).DefaultIfEmpty()
            where inv.CompanyId == companyId && !l.IsDeleted
                && inv.Status == DocumentStatus.Posted
                && inv.InvoiceDate >= f && inv.InvoiceDate < t
                && (request.ProductId  == null || l.ProductId   == request.ProductId)
                && (request.BrandId    == null || p.BrandId   == request.BrandId)
                && (request.WarehouseId == null || inv.WarehouseId == request.WarehouseId)
                && (request.CustomerId  == null || inv.CustomerId == request.CustomerId)
            select new
            {
                // Id is the invoice id, not the line id; it keys the weight lookup and fills the
                // DTO's invoice id.
                Id = l.SalesInvoiceId, inv.InvoiceDate, inv.InvoiceNumber,
                CustomerId = inv.CustomerId,
                CustomerName = inv.CustomerName != "" ? inv.CustomerName : "Walk-in",
                inv.WarehouseId, inv.SubTotal, inv.DiscountAmount, inv.TaxAmount,
                l.ProductId, ProductCode = l.ProductCode, ProductName = l.ProductName,
                l.Quantity, l.UnitPrice, l.LineTotal, BrandId = p != null ? p.BrandId : null, TaxRate = p != null ? p.TaxRate : null
            }).ToListAsync(ct);

        // Per-line weight (taxable × rate) per posted invoice, for proportional tax.
        var invIds = lines.Select(x => x.Id).Distinct().ToArray();
        // This reloads all lines of the matched invoices without the product or brand filters, so
        // each weight covers the whole invoice even when the report shows only some of its lines.
        var whLines = await (
            from o in _db.SalesInvoiceLines.IgnoreQueryFilters()
            join inv in _db.SalesInvoices.IgnoreQueryFilters() on o.SalesInvoiceId equals inv.Id
            from p in _db.Products.IgnoreQueryFilters().Where(p => p.Id == o.ProductId).DefaultIfEmpty()
            where inv.CompanyId == companyId && !o.IsDeleted && invIds.Contains(o.SalesInvoiceId)
                && inv.Status == DocumentStatus.Posted
            select new { o.SalesInvoiceId, o.LineTotal, TaxRate = p != null ? p.TaxRate : null }).ToListAsync(ct);
        // For lines of 100 at 18% and 50 at 0%, the invoice weight is 100×18 + 50×0 = 1800. Rate
        // turns a null tax rate into 18% and an unparsable one into 0.
        var weights     = whLines.GroupBy(o => o.SalesInvoiceId).ToDictionary(g => g.Key, g => g.Sum(o => o.LineTotal * Rate(o.TaxRate)));

        // Brand/Warehouse names.
        var brands = await _db.Brands.IgnoreQueryFilters().Where(b => b.CompanyId == companyId && !b.IsDeleted).ToDictionaryAsync(b => b.Id, b => b.Name, ct);
        var warehouses = await _db.Warehouses.IgnoreQueryFilters().Where(w => w.CompanyId == companyId && !w.IsDeleted).ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        // Detail removes a discount PROPORTIONALLY from the gross:
        //   Subtotal = lineTotal − lineTotal × discount / subTotal
        // (so discounted Subtotal == pre-discount Subtotal × (1 − Discount%)).
        IReadOnlyList<SalesDetailRowDto> rows = lines.Select(r =>
        {
            // For a line of 100 on an invoice with subtotal 200 and discount 20: 100 − 100×20/200
            // = 90. The line stays undiscounted unless both subtotal and discount are positive.
            var subtotal = r.SubTotal > decimal.Zero && r.DiscountAmount > decimal.Zero
                ? r.LineTotal - r.LineTotal * r.DiscountAmount / r.SubTotal : r.LineTotal;
            // A zero weight, such as an invoice whose lines are all zero-rated, gives zero tax
            // instead of a division by zero. With header tax 180 and weight 1800, a line of 100 at
            // 18% gets 180×100×18/1800 = 18.
            var w = weights.GetValueOrDefault(r.Id);
            // Header tax amount allocated by this line's share of the invoice weight.
            var tax = w != decimal.Zero ? r.TaxAmount * r.LineTotal * Rate(r.TaxRate) / w : decimal.Zero;
            // A brand or warehouse missing from the lookups shows as an empty name. Each row is
            // rounded to two places, so row sums can differ from header totals by cents.
            return new SalesDetailRowDto(
                r.InvoiceDate, r.Id, r.InvoiceNumber, r.CustomerId, r.CustomerName, r.ProductId, r.ProductCode, r.ProductName,
                r.BrandId != null ? brands.GetValueOrDefault(r.BrandId.Value, "") : "",
                r.WarehouseId != null ? warehouses.GetValueOrDefault(r.WarehouseId.Value, "") : "",
                r.Quantity, r.UnitPrice, decimal.Round(subtotal, 2), decimal.Round(tax, 2));
        }).OrderByDescending(r => r.Date).ThenBy(r => r.InvoiceNumber).ThenBy(r => r.ProductCode).ToList();

        // The handler has no failure path; an empty match gives an empty list.
        return Result.Success(rows);
    }
}
