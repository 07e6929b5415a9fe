/*
 * Resolves an entry line's document reference to the record the drill-down page should open,
 * limited to the current company. Invoices and vouchers pass through unchanged. Payments and
 * receipts first look for a voucher that links to them, then fall back to their invoice. Returns
 * map to the invoice they were raised against. Any lookup that finds nothing, or any type not
 * listed, ends in a failure result.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

public sealed class GetEntryDocumentQueryHandler : IRequestHandler<GetEntryDocumentQuery, Result<EntryDocumentDto>>
{
    private IApplicationDbContext _context;

    public GetEntryDocumentQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<EntryDocumentDto>> Handle(GetEntryDocumentQuery request, CancellationToken cancellationToken)
    {
        // Without a company id none of the lookups below can be scoped, so the handler stops here
        // before touching the database.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<EntryDocumentDto>();

        switch (request.Type)
        {
            // An invoice or a voucher opens as it is.
            case DocumentReferenceType.PurchaseInvoice:
            case DocumentReferenceType.SalesInvoice:
            case DocumentReferenceType.Voucher:
            {
                // No lookup is made, so an id that matches no record still succeeds.
                return Result.Success(new EntryDocumentDto(request.Type, request.Id));
            }

            // A payment or a receipt leaves a voucher whose line carries the document's id.
            case DocumentReferenceType.SupplierPayment:
            case DocumentReferenceType.CustomerReceipt:
            {
                // The projection to Guid? makes a miss come back as null rather than Guid.Empty.
                // If several vouchers qualify, the database picks one because there is no
                // ordering. Deleted vouchers and other companies' vouchers are excluded.
                var linked = await _context.VoucherLines.AsNoTracking()
                    .Where(l => l.LinkedRecordId == request.Id)
                    .Join(_context.Vouchers.AsNoTracking().Where(v => v.CompanyId == companyId && !v.IsDeleted),
                        l => l.VoucherId,
                        v => v.Id,
                        (l, v) => (Guid?)v.Id)
                    .FirstOrDefaultAsync(cancellationToken);

                if (linked is not null)
                    return Result.Success(new EntryDocumentDto(DocumentReferenceType.Voucher, linked.Value));

                // A customer receipt without a voucher opens its sales invoice.
                if (request.Type == DocumentReferenceType.CustomerReceipt)
                {
                    // SalesInvoiceId comes back as null both when the receipt is missing and when
                    // it has no invoice, so the two cases are not told apart.
                    var invoice = await _context.CustomerReceipts.AsNoTracking()
                        .Where(r => r.Id == request.Id && r.CompanyId == companyId)
                        .Select(r => r.SalesInvoiceId)
                        .FirstOrDefaultAsync(cancellationToken);
                    if (invoice is not null)
                        return Result.Success(new EntryDocumentDto(DocumentReferenceType.SalesInvoice, invoice.Value));
                    // Leaving the switch goes to the shared failure below.
                    break;
                }

                // Only a supplier payment reaches this point, because the receipt branch always
                // returns or breaks first.
                var payment = await _context.SupplierPayments.AsNoTracking()
                    .Where(p => p.Id == request.Id && p.CompanyId == companyId)
                    .Select(p => p.PurchaseInvoiceId)
                    .FirstOrDefaultAsync(cancellationToken);
                if (payment is not null)
                    return Result.Success(new EntryDocumentDto(DocumentReferenceType.PurchaseInvoice, payment.Value));

                break;
            }

            // A return opens the invoice it was raised against.
            case DocumentReferenceType.FullReturn:
            {
                // A full return reads customer returns and opens a sales invoice. A party return
                // reads supplier returns instead and opens a purchase invoice.
                var invoice = await _context.CustomerReturns.AsNoTracking()
                    .Where(r => r.Id == request.Id && r.CompanyId == companyId)
                    .Select(r => r.SalesInvoiceId)
                    .FirstOrDefaultAsync(cancellationToken);
                if (invoice is not null)
                    return Result.Success(new EntryDocumentDto(DocumentReferenceType.SalesInvoice, invoice.Value));
                break;
            }
            case DocumentReferenceType.PartyReturn:
            {
                var invoice = await _context.SupplierReturns.AsNoTracking()
                    .Where(r => r.Id == request.Id && r.CompanyId == companyId)
                    .Select(r => r.PurchaseInvoiceId)
                    .FirstOrDefaultAsync(cancellationToken);
                if (invoice is not null)
                    return Result.Success(new EntryDocumentDto(DocumentReferenceType.PurchaseInvoice, invoice.Value));
                break;
            }
        }

        // Reached by every break above and by any type the switch does not list.
        return Result.Failure<EntryDocumentDto>("This entry has no voucher or invoice to open; its lines are shown here.");
    }
}
