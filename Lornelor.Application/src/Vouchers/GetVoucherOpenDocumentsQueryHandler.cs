using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Vouchers;

/// <summary>
/// The open (or partially paid) documents a receipt/payment voucher can still
/// cover, with their current outstanding balance: unpaid sales invoices for a
/// receipt, unpaid purchase invoices for a payment. The invoices the voucher
/// being edited already applies are folded back into their outstanding, so it
/// can re-point an existing line at its own invoice.
/// </summary>
public sealed class GetVoucherOpenDocumentsQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetVoucherOpenDocumentsQuery, Result<IReadOnlyList<VoucherOpenDocumentDto>>>
{
    public async Task<Result<IReadOnlyList<VoucherOpenDocumentDto>>> Handle(
        GetVoucherOpenDocumentsQuery request,
        CancellationToken cancellationToken)
    {
        // Without a company, no query runs.
        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<IReadOnlyList<VoucherOpenDocumentDto>>();
        }

        // Invoices the voucher being edited already applies: restore that amount to the
        // outstanding balance so its lines still show on the editor when opened again.
        var applied = new Dictionary<Guid, decimal>();
        if (request.EditingVoucherId is { } editingId)
        {
            // The sales invoice id takes precedence, and the purchase invoice id is used only when
            // it is null.
            foreach (var line in await context.VoucherLines.AsNoTracking()
                         .Where(l => l.VoucherId == editingId)
                         .Select(l => new { Id = l.SalesInvoiceId ?? l.PurchaseInvoiceId, l.Amount })
                         .ToListAsync(cancellationToken))
            {
                // Lines tied to neither kind of invoice have no id and are skipped.
                if (line.Id is { } id)
                {
                    // Several lines on one invoice add up. Two lines of 100 and 50 give 150, so an
                    // invoice with total 1000 and paid 1000 comes back with paid 850 and balance
                    // 150.
                    applied[id] = applied.GetValueOrDefault(id) + line.Amount;
                }
            }
        }

        // This is a list so that Contains can be translated into the database query.
        var appliedIds = applied.Keys.ToList();
        // Including invoices the edited voucher applies lets a fully paid invoice still appear, so
        // its existing line can be re-pointed. Any kind other than Receipt or Payment yields an
        // empty list.
        var rows = request.Kind switch
        {
            VoucherKind.Receipt => (await context.SalesInvoices.AsNoTracking()
                    .Where(i => i.CompanyId == companyId
                        && i.CustomerId == request.PartyId
                        && !i.IsDeleted
                        && i.Status != DocumentStatus.Draft
                        && i.Status != DocumentStatus.Voided
                        && (i.PaidAmount < i.TotalAmount || appliedIds.Contains(i.Id)))
                    .OrderBy(i => i.InvoiceDate).ThenBy(i => i.InvoiceNumber)
                    .Select(i => new VoucherOpenDocumentDto(
                        i.Id, i.InvoiceNumber, i.InvoiceDate, i.TotalAmount, i.PaidAmount,
                        i.TotalAmount - i.PaidAmount, false))
                    .ToListAsync(cancellationToken)),
            VoucherKind.Payment => (await context.PurchaseInvoices.AsNoTracking()
                    .Where(i => i.CompanyId == companyId
                        && i.SupplierId == request.PartyId
                        && !i.IsDeleted
                        && i.Status != DocumentStatus.Draft
                        && i.Status != DocumentStatus.Voided
                        && (i.PaidAmount < i.TotalAmount || appliedIds.Contains(i.Id)))
                    .OrderBy(i => i.InvoiceDate).ThenBy(i => i.DocumentNumber)
                    .Select(i => new VoucherOpenDocumentDto(
                        i.Id, i.DocumentNumber, i.InvoiceDate, i.TotalAmount, i.PaidAmount,
                        i.TotalAmount - i.PaidAmount, false))
                    .ToListAsync(cancellationToken)),
            _ => new List<VoucherOpenDocumentDto>(),
        };

        // Fold the applied amounts back into each applied invoice's outstanding.
        var result = rows.Select(r => applied.TryGetValue(r.Id, out var a)
            ? r with { PaidAmount = r.PaidAmount - a, BalanceDue = r.BalanceDue + a }
            : r).ToList();

        // The party's outstanding opening balance is collectible/payable like any invoice: it
        // heads the list so auto-allocate (which walks it in order) settles it first.
        if (request.IncludeOpening && (request.Kind == VoucherKind.Receipt || request.Kind == VoucherKind.Payment))
        {
            var (opening, openingDate, outstanding) = await OpeningBalanceDue.GetAsync(
                context, companyId,
                isAr: request.Kind == VoucherKind.Receipt,
                partyId: request.PartyId,
                excludeVoucherId: request.EditingVoucherId,
                cancellationToken);

            // The row appears only when something is still owed and an opening date exists. It
            // takes the party id as its Id and the flag true, so consumers can tell it from
            // invoices.
            if (outstanding > 0 && openingDate is { } opDate)
            {
                result.Insert(0, new VoucherOpenDocumentDto(
                    request.PartyId, "Opening balance", opDate,
                    opening, opening - outstanding, outstanding, true));
            }
        }

        return Result.Success<IReadOnlyList<VoucherOpenDocumentDto>>(result);
    }
}
