/*
 * Builds the printable document for one sales invoice of the caller's company. It first needs a
 * tenant company id and an active company, and returns a failure Result if either is missing. It
 * then loads the invoice, its lines matched to products, and the customer's party details. A
 * mapper turns these into the document, an overdue note may be added, and PlainInvoice.For applies
 * the company's feature options before the success Result is returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Invoicing;

public sealed record GetSalesInvoiceDocumentQuery(Guid Id) : IRequest<Result<InvoiceDocumentDto>>;

public sealed class GetSalesInvoiceDocumentQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetSalesInvoiceDocumentQuery, Result<InvoiceDocumentDto>>
{
    private readonly IApplicationDbContext _context = context;

    public async Task<Result<InvoiceDocumentDto>> Handle(GetSalesInvoiceDocumentQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<InvoiceDocumentDto>();

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken, companyId);
        if (company == null)
            return Result.Failure<InvoiceDocumentDto>("No active company for this account. Please sign in again.");

        // The company and deleted checks mean an id from another company, or a deleted invoice,
        // gives the same "not found" failure.
        var invoice = await _context.SalesInvoices
            .AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == request.Id && i.CompanyId == companyId && !i.IsDeleted, cancellationToken);
        if (invoice == null)
            return Result.Failure<InvoiceDocumentDto>("Sales invoice not found.");

        // The filter above makes invoice.CompanyId equal companyId, so these are the current
        // company's options; they decide print names and the Qty2 columns.
        var opts = await CompanyOptions.LoadAsync(_context, invoice.CompanyId, cancellationToken);
        var printNames = opts.Features.ExtraItemFields;

        // Qty2 column toggle.
        var qty2On = opts.Invoice.ShowQty2;

        // GroupJoin with SelectMany and DefaultIfEmpty is a left join, so a line whose product is
        // gone still prints, with p null and the product fallbacks null or 0. The retail value
        // uses the line's RetailPrice when positive, else the product's, times Quantity: 12.345 ×
        // 3 = 37.035, rounded away from zero to 37.04. The Qty2 values are passed only when
        // ShowQty2 is on.
        var lines = await _context.SalesInvoiceLines
            .AsNoTracking()
            .Where(l => l.SalesInvoiceId == invoice.Id && !l.IsDeleted)
            .OrderBy(l => l.LineNumber)
            .GroupJoin(_context.Products.AsNoTracking(), l => l.ProductId, p => p.Id,
                (l, pj) => new { l, pj })
            .SelectMany(h => h.pj.DefaultIfEmpty(), (h, p) => new InvoiceLineDocumentDto(
                h.l.LineNumber,
                h.l.ProductCode,
                // Print name (Options toggle) when set; otherwise the plain description.
                printNames && p != null && p.PrintName != null ? p.PrintName : h.l.ProductName,
                h.l.Quantity, h.l.UnitPrice, h.l.LineTotal,
                h.l.UnitOfMeasure ?? (p != null ? p.UnitOfMeasure : null),
                p != null ? p.HsCode : null,
                h.l.SchemeRate,
                h.l.DiscountAmount,
                p != null ? p.TaxRate : null,
                h.l.FbrScenarioId ?? (p != null ? p.SaleType : null),
                Math.Round((h.l.RetailPrice > 0 ? h.l.RetailPrice : (p != null ? p.RetailPrice : 0)) * h.l.Quantity, 2,
                    MidpointRounding.AwayFromZero),
                h.l.SroScheduleNo,
                h.l.SroItemSerialNo,
                SalesInvoiceLine.DisplayText(h.l.DisplayQuantity, h.l.DisplayUnit),
                h.l.LineDescription,
                qty2On ? h.l.DisplayQuantity : null,
                qty2On ? h.l.DisplayUnit : null))
            .ToListAsync(cancellationToken);

        // No stored lines: fall back to a single line built from the invoice's own description.
        if (lines.Count == 0 && !string.IsNullOrWhiteSpace(invoice.Description))
        {
            // This one line uses quantity 1 and the invoice total as both unit price and line
            // total; with a blank description the line list stays empty.
            lines.Add(new InvoiceLineDocumentDto(1, "-", invoice.Description.Trim(), 1m,
                invoice.TotalAmount, invoice.TotalAmount));
        }

        // Party details come from the customer.
        Customer? customer = null;
        // Without a customer id, or if the customer isn't found, the party has only the invoice's
        // CustomerName and an empty Province.
        if (invoice.CustomerId.HasValue)
        {
            customer = await _context.Customers
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == invoice.CustomerId.Value && c.CompanyId == companyId && !c.IsDeleted, cancellationToken);
        }

        // The customer's print name is used only when it is non-empty; otherwise the name stored
        // on the invoice is used.
        var party = new InvoicePartyDocumentDto(
            Name: customer?.PrintName is { Length: > 0 } pn ? pn : invoice.CustomerName,
            Code: customer?.Code,
            Phone: customer?.Phone,
            Email: customer?.Email,
            Address: customer?.Address,
            TaxNumber: customer?.NTNCNIC,
            Province: customer?.Province ?? "",
            SalesTaxRegistrationNo: customer?.SalesTaxRegistrationNo,
            Cnic: customer?.Cnic,
            City: customer?.City);

        var termsOpts = await CompanyOptions.LoadAsync(_context, company.Id, cancellationToken);
        var doc = InvoiceDocumentMapper.FromSales(invoice, company, party, lines) with { PartyId = invoice.CustomerId };
        // The note is added only for a posted invoice whose due date falls before today and that
        // still has a balance, e.g. total 100 and paid 60.
        if (!string.IsNullOrWhiteSpace(termsOpts.Messages.OverdueNote)
            && invoice.Status == DocumentStatus.Posted
            && invoice.DueDate is { } due && due.Date < DateTime.Today
            && invoice.TotalAmount > invoice.PaidAmount)
        {
            // The overdue note goes on its own line after any existing notes.
            doc = doc with { Notes = string.IsNullOrWhiteSpace(doc.Notes) ? termsOpts.Messages.OverdueNote : doc.Notes + "\n" + termsOpts.Messages.OverdueNote };
        }
        return Result.Success(PlainInvoice.For(doc, termsOpts.Features));
    }
}
