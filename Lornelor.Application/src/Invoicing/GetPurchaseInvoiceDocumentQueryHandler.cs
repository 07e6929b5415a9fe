/*
 * Builds the document view of one purchase invoice for the company in the current tenant scope.
 * Handle checks the scope and the active company, then loads the invoice, its supplier and its
 * non-deleted lines joined to products. It maps these into line and party DTOs, passes them to
 * InvoiceDocumentMapper.FromPurchase, and finally hands the result and the company's feature
 * settings to PlainInvoice.For. Missing scope, company or invoice come back as failed Result
 * values, not exceptions.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Invoicing;

public sealed class GetPurchaseInvoiceDocumentQueryHandler : IRequestHandler<GetPurchaseInvoiceDocumentQuery, Result<InvoiceDocumentDto>>
{
    private readonly IApplicationDbContext _context;

    public GetPurchaseInvoiceDocumentQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<InvoiceDocumentDto>> Handle(GetPurchaseInvoiceDocumentQuery request, CancellationToken cancellationToken)
    {
        // Every later query filters on this companyId, so an invoice or supplier belonging to
        // another company is never matched.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<InvoiceDocumentDto>();

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken, companyId);
        if (company is null) return Result.Failure<InvoiceDocumentDto>("No active company for this account. Please sign in again.");

        var invoice = await _context.PurchaseInvoices.AsNoTracking()
            .FirstOrDefaultAsync(
                i => i.Id == request.Id && i.CompanyId == companyId && !i.IsDeleted,
                cancellationToken);

        if (invoice is null) return Result.Failure<InvoiceDocumentDto>("Purchase invoice not found.");

        // The supplier may be null here (deleted, absent or under another company); the party
        // below then falls back to the name "Supplier" with null contact fields instead of
        // failing.
        var supplier = await _context.Suppliers.AsNoTracking()
            .FirstOrDefaultAsync(
                s => s.Id == invoice.SupplierId && s.CompanyId == companyId && !s.IsDeleted,
                cancellationToken);

        // GroupJoin with SelectMany over DefaultIfEmpty forms a left join on ProductId, so a line
        // with no matching product still appears, with ProductUom and ProductHsCode null; lines
        // arrive in LineNumber order.
        var rows = await _context.PurchaseInvoiceLines.AsNoTracking()
            .Where(l => l.PurchaseInvoiceId == invoice.Id && !l.IsDeleted)
            .OrderBy(l => l.LineNumber)
            .GroupJoin(_context.Products.AsNoTracking(), l => l.ProductId, p => p.Id, (l, pj) => new { l, pj })
            .SelectMany(
                h => h.pj.DefaultIfEmpty(),
                (h, p) => new
                {
                    h.l.LineNumber,
                    h.l.ProductCode,
                    h.l.ProductName,
                    h.l.Quantity,
                    h.l.UnitPrice,
                    h.l.LineTotal,
                    h.l.UnitOfMeasure,
                    ProductUom = p != null ? p.UnitOfMeasure : null,
                    ProductHsCode = p != null ? p.HsCode : null,
                    h.l.FbrScenarioId,
                    h.l.RetailPrice,
                    h.l.SroScheduleNo,
                    h.l.SroItemSerialNo,
                    h.l.DisplayQuantity,
                    h.l.DisplayUnit,
                    h.l.LineDescription,
                    h.l.SchemeRate,
                    h.l.DiscountAmount,
                })
            .ToListAsync(cancellationToken);

        // The line's own unit of measure wins over the product's. RetailValue is retail price
        // times quantity rounded to two places, e.g. 12.346 × 3 = 37.038 gives 37.04.
        var lines = rows.Select(l => new InvoiceLineDocumentDto(
            l.LineNumber, l.ProductCode, l.ProductName, l.Quantity, l.UnitPrice, l.LineTotal,
            l.UnitOfMeasure ?? l.ProductUom, l.ProductHsCode, l.SchemeRate, l.DiscountAmount,
            FbrScenarioId: l.FbrScenarioId,
            FbrScenario: null,
            RetailValue: Math.Round(l.RetailPrice * l.Quantity, 2),
            SroScheduleNo: l.SroScheduleNo,
            SroItemSerialNo: l.SroItemSerialNo,
            DisplayQuantity: SalesInvoiceLine.DisplayText(l.DisplayQuantity, l.DisplayUnit),
            LineDescription: l.LineDescription)).ToList();

        var party = new InvoicePartyDocumentDto(
            supplier?.NameOnInvoice ?? "Supplier",
            Code: supplier?.Code,
            Phone: supplier?.Phone,
            Email: supplier?.Email,
            Address: supplier?.Address);

        // PartyId comes from the invoice's SupplierId even when no supplier row was found.
        var doc = InvoiceDocumentMapper.FromPurchase(invoice, company, party, lines) with { PartyId = invoice.SupplierId };

        var settings = await CompanyOptions.LoadAsync(_context, company.Id, cancellationToken);
        return Result.Success(PlainInvoice.For(doc, settings.Features));
    }
}
