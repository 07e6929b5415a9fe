/*
 * Replaces a saved supplier debit note without editing it in place. The handler checks the tenant,
 * the user's edit right, the company's edit setting, that the note exists, that the supplier is
 * unchanged and that its date is in an open year. It then reverses the old note's postings, gives
 * back its amount on the supplier's balance and takes back the payment it applied to its bill. The
 * old record is moved to a free number, removed and saved before the corrected note is sent as an
 * ordinary create command that keeps the original number.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Sales;

/// <summary>Editing a saved debit note (Company Settings › Sales). Nothing is edited in
/// place: the old note is reversed in full — its postings, the supplier's balance and,
/// on a purchase, the payment the note applied to the bill — and the corrected one
/// posted through the ordinary path. The number stays.
/// </summary>
public sealed record ReplaceSupplierDebitNoteCommand(Guid NoteId, CreateSupplierDebitNoteCommand Note)
    : IRequest<Result<SupplierDebitNoteDto>>, IAffectsDashboardStats, IPostsToBooks, IAllOrNothing, INeedsApproval
{
    /// <summary>
    /// The approval amount includes tax, so a note of 1000 with 170 tax asks approval for 1170. A
    /// missing reason becomes an empty string, and Lookup reads the current number of the note
    /// being edited.
    /// </summary>
    ApprovalTicket INeedsApproval.Approval => new(
        "debit-note", ApprovalAction.Edit, Note.Amount + Note.SalesTaxAmount, Note.Reason ?? "",
        Note.Date, NoteId, null, null, Note.SupplierId)
    {
        Lookup = async (db, ct) => new ApprovalFacts(null,
            await db.SupplierDebitNotes
                .Where(n => n.Id == NoteId)
                .Select(n => n.DocumentNumber)
                .FirstOrDefaultAsync(ct),
            null)
    };

    /// <summary>
    /// The posting date is the corrected note's date, which can differ from the old note's
    /// DebitDate checked below.
    /// </summary>
    public DateTime? PostingDate => Note.Date;
}

public sealed class ReplaceSupplierDebitNoteCommandHandler(
    IApplicationDbContext context,
    ISender mediator,
    ICurrentUserService currentUser,
    IAccountingService accounting,
    IInventoryService inventory)
    : IRequestHandler<ReplaceSupplierDebitNoteCommand, Result<SupplierDebitNoteDto>>
{
    public async Task<Result<SupplierDebitNoteDto>> Handle(
        ReplaceSupplierDebitNoteCommand request, CancellationToken ct)
    {
        // Disposed only when Handle returns, so it spans every step below, including the create
        // command sent at the end.
        using var steps = VoucherApprovals.RunDocument(request);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<SupplierDebitNoteDto>();

        var lacks = EditSteps.DenyEdit(currentUser, nameof(ICurrentUserService.CanEditInvoice), "debit notes");
        if (lacks is not null) return Result.Failure<SupplierDebitNoteDto>(lacks);

        if (!await SavedNoteEditing.AllowedAsync(context, companyId, ct))
            return Result.Failure<SupplierDebitNoteDto>(SavedNoteEditing.SwitchedOff);

        var old = await context.SupplierDebitNotes
            .FirstOrDefaultAsync(n => n.Id == request.NoteId && n.CompanyId == companyId && !n.IsDeleted, ct);
        if (old is null) return Result.Failure<SupplierDebitNoteDto>("Debit note not found.");
        // Captured before RenumberAsEdited so the corrected note can be given the original number.
        var number = old.DocumentNumber;
        if (request.Note.SupplierId != old.SupplierId)
            return Result.Failure<SupplierDebitNoteDto>(
                "An edited debit note stays with the same supplier. Issue a new note for another supplier.");

        // Nothing in a closed year changes.
        var lockMessage = await BooksLock.CheckAsync(context, companyId, old.DebitDate, ct);
        if (lockMessage is not null)
            return Result.Failure<SupplierDebitNoteDto>($"{number} is dated in a closed year. {lockMessage}");

        var userId = currentUser.UserId?.ToString() ?? currentUser.Username;
        await accounting.EnsureDefaultAccountsAsync(companyId, userId, ct);

        var reversal = await DocumentReversal.ReverseAsync(context, accounting, inventory,
            companyId, DocumentReferenceType.SupplierDebitNote, old.Id, number, JournalEntryType.SupplierDebitNote,
            old.DebitDate, $"Edit debit note {number}", userId, ct);
        if (reversal.IsFailure) return Result.Failure<SupplierDebitNoteDto>(reversal.Error);

        var supplier = await context.Suppliers.FirstOrDefaultAsync(s => s.Id == old.SupplierId, ct);
        // Only Amount is given back, not SalesTaxAmount, and the step is skipped if the supplier
        // row isn't found.
        supplier?.AdjustBalance(old.Amount, userId);

        if (old.PurchaseInvoiceId is { } billId)
        {
            var bill = await context.PurchaseInvoices.FirstOrDefaultAsync(b => b.Id == billId, ct);
            if (bill is not null)
            {
                // Capped at what the bill has paid: a 500 note on a bill with 300 paid takes back
                // 300, so PaidAmount doesn't go below zero.
                var applied = Math.Min(old.Amount, bill.PaidAmount);
                if (applied > 0) bill.RecordPayment(-applied, userId);
            }
        }

        // The old record's number moves aside so the corrected note can take it.
        old.RenumberAsEdited(await EditedNumber.FreeAsync(number,
            n => context.SupplierDebitNotes.IgnoreQueryFilters()
                .AnyAsync(d => d.CompanyId == companyId && d.DocumentNumber == n, ct)), userId);
        // FreeAsync checks numbers with query filters ignored, so deleted records' numbers are
        // treated as taken too.
        context.SupplierDebitNotes.Remove(old);
        // Saving here stores the renamed number before the create command claims the original one.
        await context.SaveChangesAsync(userId, ct);

        // The create command's result, including any failure, is returned unchanged.
        return await mediator.Send(request.Note with { KeepNumber = number }, ct);
    }
}
