using FluentValidation;
using MediatR;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Sales;

/// <summary>Editing a saved credit note (Company Settings › Sales). Nothing is edited
/// in place: the old note is reversed in full (its postings, the customer's balance
/// and, on an invoice, the payment the note applied to it) and the corrected one
/// posted through the ordinary path. The number stays. A note FBR has accepted
/// can't be edited.
/// </summary>
public sealed partial record ReplaceCustomerCreditNoteCommand
    : IRequest<Result<CreateCustomerCreditNoteResult>>, IAffectsDashboardStats, IPostsToBooks, IAllOrNothing, INeedsApproval;

/// <summary>
/// Shared by the credit-note and debit-note edit handlers, so one company setting governs both.
/// </summary>
internal static class SavedNoteEditing
{
    public const string SwitchedOff =
        "Editing saved credit and debit notes is switched off " +
        "(Company Settings › Sales).";

    /// <summary>
    /// Reads the setting untracked on every request, so the check adds nothing to what the later
    /// SaveChanges writes.
    /// </summary>
    public static async Task<bool> AllowedAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct) =>
        Company.CompanyOptions.Parse(await db.Companies.AsNoTracking()
                .Where(c => c.Id == companyId)
                .Select(c => c.SettingsJson)
                .FirstOrDefaultAsync(ct))
            .Features.EditSavedNotes;
}

public sealed class ReplaceCustomerCreditNoteCommandHandler(
    IApplicationDbContext context,
    ISender mediator,
    ICurrentUserService currentUser,
    IAccountingService accounting,
    IInventoryService inventory)
    : IRequestHandler<ReplaceCustomerCreditNoteCommand, Result<CreateCustomerCreditNoteResult>>
{
    public async Task<Result<CreateCustomerCreditNoteResult>> Handle(
        ReplaceCustomerCreditNoteCommand request, CancellationToken ct)
    {
        using var steps = VoucherApprovals.RunDocument(request);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<CreateCustomerCreditNoteResult>();

        var lacks = EditSteps.DenyEdit(currentUser, nameof(ICurrentUserService.CanEditInvoice), "credit notes");
        if (lacks is not null) return Result.Failure<CreateCustomerCreditNoteResult>(lacks);

        if (!await SavedNoteEditing.AllowedAsync(context, companyId, ct))
            return Result.Failure<CreateCustomerCreditNoteResult>(SavedNoteEditing.SwitchedOff);

        // Only a live note of the current company qualifies; deleted or foreign notes read as not
        // found.
        var old = await context.CustomerCreditNotes
            .FirstOrDefaultAsync(n => n.Id == request.NoteId && n.CompanyId == companyId && !n.IsDeleted, ct);
        if (old is null) return Result.Failure<CreateCustomerCreditNoteResult>("Credit note not found.");
        var number = old.DocumentNumber;
        // Checked before anything is reversed, so a refused edit leaves the books untouched.
        if (!string.IsNullOrWhiteSpace(old.FbrInvoiceNumber))
            return Result.Failure<CreateCustomerCreditNoteResult>(
                $"FBR has accepted {number}, so it can't be changed. Issue another credit or debit note to correct it.");

        // An edited credit note stays with its customer.
        if (request.Note.CustomerId != old.CustomerId)
            return Result.Failure<CreateCustomerCreditNoteResult>(
                "An edited credit note stays with the same customer. Issue a new note for another customer.");

        // Nothing in a closed year changes.
        var lockMessage = await BooksLock.CheckAsync(context, companyId, old.CreditDate, ct);
        if (lockMessage is not null)
            return Result.Failure<CreateCustomerCreditNoteResult>($"{number} is dated in a closed year. {lockMessage}");

        // Falls back to the username when the user has no id, so every posting below still records
        // who made it.
        var userId = currentUser.UserId?.ToString() ?? currentUser.Username;
        await accounting.EnsureDefaultAccountsAsync(companyId, userId, ct);

        // A failed reversal returns here, before the customer's balance or the invoice payment is
        // touched.
        var reversal = await DocumentReversal.ReverseAsync(context, accounting, inventory,
            companyId, DocumentReferenceType.CustomerCreditNote, old.Id, number, JournalEntryType.CreditNote,
            old.CreditDate, $"Edit credit note {number}", userId, ct);
        if (reversal.IsFailure) return Result.Failure<CreateCustomerCreditNoteResult>(reversal.Error);

        var customer = await context.Customers.FirstOrDefaultAsync(c => c.Id == old.CustomerId, ct);
        // Adds the note's amount back to the customer's balance; skipped if the customer is gone.
        customer?.AdjustBalance(old.Amount, userId);

        // On an invoice not collected on issue, the payment the note applied is taken back.
        if (old.SalesInvoiceId is { } saleId)
        {
            var sale = await context.SalesInvoices.FirstOrDefaultAsync(i => i.Id == saleId, ct);
            // An invoice collected on issue had no payment applied by the note, so nothing is
            // taken back.
            if (sale is not null && !sale.IsCollectedOnIssue)
            {
                // Never takes back more than was paid: a 500 note on an invoice with 300 paid
                // removes 300, keeping PaidAmount at zero or above.
                var applied = Math.Min(old.Amount, sale.PaidAmount);
                if (applied > 0) sale.RecordPayment(-applied, userId);
            }
        }

        // The old record's number moves aside so the corrected note can take it.
        old.RenumberAsEdited(await EditedNumber.FreeAsync(number,
            n => context.CustomerCreditNotes.IgnoreQueryFilters()
                .AnyAsync(c => c.CompanyId == companyId && c.DocumentNumber == n, ct)), userId);
        // Renumbered before removal so that the edited number, not the original, stays on the old
        // record.
        context.CustomerCreditNotes.Remove(old);
        // Saved here so the original number is already free when the create command below claims
        // it.
        await context.SaveChangesAsync(userId, ct);

        // KeepNumber makes the ordinary create path reuse the original number instead of issuing a
        // new one.
        return await mediator.Send(request.Note with { KeepNumber = number }, ct);
    }
}
