using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Vouchers;

namespace Lornelor.Application.Features.Purchases;

/// <summary>
/// Receive goods against a supplier (and optionally an order).
///
/// Stock is credited and GL posted immediately (Dr Inventory / Cr Accounts
/// Payable); paying the supplier later clears Accounts Payable.
/// </summary>
public record CreateGrnCommand(
    Guid SupplierId,
    Guid WarehouseId,
    IReadOnlyList<DocumentLineInput> Lines,
    Guid? PurchaseOrderId = null,
    DateTime? Date = null,
    /// <summary>Optional number to keep instead of allocating a fresh one — used to resubmit
    /// a supervisor-rejected document under its original number.</summary>
    string? KeepNumber = null
    ) : IRequest<Result<PurchaseDocumentDto>>, IAffectsDashboardStats, IPostsToBooks, INeedsApproval
{
    /// <summary>
    /// Approval routing sees the document's value through the lines total, while the subject shows
    /// only the line count.
    /// </summary>
    ApprovalTicket INeedsApproval.Approval => new(
        Document: "grn",
        Action: Domain.Enums.ApprovalAction.Create,
        Amount: ApprovalDocuments.LinesTotal(Lines),
        Description: $"{Lines.Count} line(s)",
        Date: Date,
        SupplierId: SupplierId);

    /// <summary>
    /// The books are posted under the requested date, which is null when none was given.
    /// </summary>
    public DateTime? PostingDate => Date;
}
