using Microsoft.EntityFrameworkCore;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Application.Features.Vouchers;

namespace Lornelor.Application.Features.Purchases;

// Edits a saved purchase invoice and keeps its number and payment. Underneath,
// the old invoice is cancelled and the edited one is issued again.

public sealed class ReplacePurchaseInvoiceCommandHandler(
    IApplicationDbContext context, ISender mediator, ICurrentUserService currentUser)
    : IRequestHandler<ReplacePurchaseInvoiceCommand, Result<PurchaseDocumentDto>>
{
    public async Task<Result<PurchaseDocumentDto>> Handle(ReplacePurchaseInvoiceCommand request, CancellationToken ct)
    {
        using var _ = VoucherApprovals.RunDocument(request);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<PurchaseDocumentDto>();

        var old = await context.PurchaseInvoices
            .FirstOrDefaultAsync(i => i.Id == request.BillId && i.CompanyId == companyId && !i.IsDeleted, ct);
        if (old is null) return Result.Failure<PurchaseDocumentDto>("Purchase invoice not found.");

        // GD ownership — same as cancel. A GD-owned invoice is rewritten by the
        // GD import, so it cannot be edited (or deleted) here.
        var owner = ImportGdWork.IsRunning ? null : await ImportGdOwnership.GdNumberAsync(context, old.Id, ct);
        if (owner is not null)
            return Result.Failure<PurchaseDocumentDto>($"Purchase invoice {old.DocumentNumber} belongs to GD {owner}: change it on Purchasing › Import Purchase (GD).");

        // An empty edit is rejected before the old invoice is cancelled.
        if (request.Bill.Lines.Count == 0) return Result.Failure<PurchaseDocumentDto>("Add a product line.");

        // Edit permission, checked before the work starts.
        if (EditSteps.DenyEdit(currentUser, "CanEditPurchase", "purchases") is { } denied)
            return Result.Failure<PurchaseDocumentDto>(denied);

        var oldNumber = old.DocumentNumber;
        var oldGrn = old.GoodsReceivedNoteId;
        // These values are read before the old row changes: the payment is taken off it below and
        // its number may be renumbered later.
        var keptPaid = old.PaidAmount;
        var user = currentUser.UserId?.ToString() ?? currentUser.Username;

        // Take the payment off the old document so `Edited` isn't a payable row.
        if (keptPaid > 0) old.RecordPayment(-keptPaid, user);

        // Edit step around the cancel-save only.
        Result<string> reversal;
        using (EditSteps.Run())
            reversal = await mediator.Send(new CancelPurchaseInvoiceCommand(
                old.Id, "Edited", old.InvoiceDate.Date), ct);
        if (reversal.IsFailure) return Result.Failure<PurchaseDocumentDto>(reversal.Error);

        Result<PurchaseDocumentDto> saved;
        if (await EditedNumber.ReissuesAsync(context, companyId, "purchase-invoice", ct))
        {
            // Re-issue with the standard machinery.
            saved = await mediator.Send(request.Bill with { GrnId = request.Bill.GrnId ?? oldGrn }, ct);
        }
        else
        {
            // A plain re-save keeps the number: the old document moves to a free
            // edited number so the new one can take the original.
            var reversalDocument = old;
            // The old document must leave the original number before the new save claims it.
            // IgnoreQueryFilters makes rows hidden by query filters count as taken, too.
            reversalDocument.RenumberAsEdited(
                await EditedNumber.FreeAsync(oldNumber, n => context.PurchaseInvoices.IgnoreQueryFilters()
                    .AnyAsync(i => i.CompanyId == companyId && i.DocumentNumber == n, ct)),
                user);
            // Saved here so the renumbering is stored before the new invoice is saved under the
            // original number.
            await context.SaveChangesAsync(user, ct);

            saved = await mediator.Send(request.Bill with { KeepNumber = oldNumber, GrnId = request.Bill.GrnId ?? oldGrn }, ct);
        }
        if (saved.IsFailure || keptPaid <= 0) return saved;

        // The kept payment is never split. An edit whose total is below it fails instead of being
        // saved part paid.
        if (saved.Value.TotalAmount < keptPaid)
            return Result.Failure<PurchaseDocumentDto>($"{keptPaid:N2} is already paid against {oldNumber}, more than the new total of {saved.Value.TotalAmount:N2}. Change or cancel the payment first.");

        var invoice = await context.PurchaseInvoices.FirstAsync(i => i.Id == saved.Value.Id, ct);
        // The payment taken off the old document is put back on the new one in full.
        invoice.RecordPayment(keptPaid, user);

        // Payments and voucher lines that pointed at the old invoice now point at the new one.
        foreach (var payment in await context.SupplierPayments
                     .Where(p => p.PurchaseInvoiceId == old.Id && !p.IsDeleted).ToListAsync(ct))
            payment.LinkInvoice(invoice.Id);

        foreach (var line in await context.VoucherLines
                     .Where(l => l.PurchaseInvoiceId == old.Id && !l.IsDeleted).ToListAsync(ct))
            line.MoveToBill(invoice.Id);

        await context.SaveChangesAsync(user, ct);

        return saved;
    }
}
