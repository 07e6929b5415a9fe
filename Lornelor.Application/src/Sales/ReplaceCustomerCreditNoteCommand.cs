/*
 * Edits an existing customer credit note by pairing its id with a full create-style payload. The
 * record carries markers for dashboard stats, book posting, all-or-nothing handling and approval.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Vouchers;

namespace Lornelor.Application.Features.Sales;

public sealed partial record ReplaceCustomerCreditNoteCommand(Guid NoteId,
    CreateCustomerCreditNoteCommand Note)
    : IRequest<Result<CreateCustomerCreditNoteResult>>, IAffectsDashboardStats,
      IPostsToBooks, IAllOrNothing, INeedsApproval
{
    /// <summary>
    /// The approval amount includes sales tax, so 100 plus 15 tax gives 115. A null reason becomes
    /// "", and Lookup fetches the stored note's document number, which is null if NoteId matches no
    /// note.
    /// </summary>
    ApprovalTicket INeedsApproval.Approval =>
        new("credit-note", Domain.Enums.ApprovalAction.Edit,
            Note.Amount + Note.SalesTaxAmount, Note.Reason ?? "", Note.Date, TargetId: NoteId,
            CustomerId: Note.CustomerId)
        {
            Lookup = async (db, ct) => new(null,
                await db.CustomerCreditNotes.Where(n => n.Id == NoteId)
                    .Select(n => n.DocumentNumber).FirstOrDefaultAsync(ct), null)
        };

    /// <summary>
    /// The posting date comes from the replacement payload, not from the stored note.
    /// </summary>
    public DateTime? PostingDate => Note.Date;
}
