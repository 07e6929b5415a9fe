/*
 * Describes a request to reverse a posted purchase invoice, tagged by its interfaces for dashboard
 * refresh, posting to the books and approval.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// Reverses a posted Purchase Invoice.
/// </summary>
public record CancelPurchaseInvoiceCommand(Guid BillId, string? Reason = null, DateTime? ReversalDate = null)
    : IRequest<Result<string>>, IAffectsDashboardStats, IPostsToBooks, INeedsApproval
{
    /// <summary>
    /// The ticket's amount is given as zero here; Lookup reads the invoice's total and number, or
    /// returns empty facts when no invoice has BillId.
    /// </summary>
    ApprovalTicket INeedsApproval.Approval => new("purchase-invoice", ApprovalAction.Cancel,
        0m, Description: Reason ?? "", TargetId: BillId)
    {
        Lookup = async (db, ct) => await db.PurchaseInvoices.Where(i => i.Id == BillId)
            .Select(i => new ApprovalFacts(i.TotalAmount, i.DocumentNumber, null))
            .FirstOrDefaultAsync(ct) ?? new ApprovalFacts(null, null, null),
    };

    /// <summary>
    /// Always null, whatever ReversalDate holds.
    /// </summary>
    public DateTime? PostingDate => null;
}
