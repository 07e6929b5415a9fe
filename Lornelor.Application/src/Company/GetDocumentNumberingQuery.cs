/*
 * Reads the active company's numbering setup for sales and purchase invoices and returns it as one
 * DTO. Prefixes and next numbers come from company columns. Suffixes, auto-number flags and the
 * purchase digit count come from the settings JSON that CompanyOptions parses, while the sales
 * digit count is the company's InvoiceNumberLength. Every read is no-tracking and the handler
 * saves nothing.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Company;

public record GetDocumentNumberingQuery : IRequest<Result<DocumentNumberingDto>>;

public sealed class GetDocumentNumberingQueryHandler : IRequestHandler<GetDocumentNumberingQuery, Result<DocumentNumberingDto>>
{
    private readonly IApplicationDbContext _context;

    public GetDocumentNumberingQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<DocumentNumberingDto>> Handle(GetDocumentNumberingQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<DocumentNumberingDto>();
        }

        // If the tenant scope's company id matches no row, the handler returns a failure result
        // rather than throwing.
        var company = await _context.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == companyId, cancellationToken);
        if (company == null)
        {
            return Result.Failure<DocumentNumberingDto>("No active company.");
        }

        var options = CompanyOptions.Parse(company.SettingsJson);

        // The most recently issued number for each kind of document.
        var lastInvoice = await _context.SalesInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId)
            .OrderByDescending(i => i.CreatedOn)
            .Select(i => i.InvoiceNumber)
            .FirstOrDefaultAsync(cancellationToken);

        // Both lookups order by CreatedOn, not by the number itself, so the value shown is the
        // number on the latest-created document. When there are no documents it is null, which the
        // DTO allows.
        var lastPurchase = await _context.PurchaseInvoices.AsNoTracking()
            .Where(i => i.CompanyId == companyId)
            .OrderByDescending(i => i.CreatedOn)
            .Select(i => i.DocumentNumber)
            .FirstOrDefaultAsync(cancellationToken);

        // Positional and named arguments are mixed here, so the positional ones must still sit in
        // the DTO's parameter order.
        var dto = new DocumentNumberingDto(
            company.InvoicePrefix,
            company.InvoiceNumberLength,
            company.InvoiceNextNumber,
            InvoiceSuffix: options.InvoiceNumbering.Suffix,
            InvoiceAutoNumber: options.InvoiceNumbering.AutoNumber,
            lastInvoice,
            company.PurchasePrefix,
            PurchaseDigits: options.Purchase.Digits,
            company.PurchaseNextNumber,
            PurchaseSuffix: options.Purchase.Suffix,
            PurchaseAutoNumber: options.Purchase.AutoNumber,
            lastPurchase);

        return Result.Success(dto);
    }
}
