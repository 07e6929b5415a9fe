/*
 * MediatR request for goods returned against a purchase bill; its approval ticket values the
 * return from the bill's stored unit prices.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Returns;

public record CreatePurchaseReturnCommand(
    Guid BillId,
    IReadOnlyList<ReturnLineInput> Lines,
    DateTime? Date = null,
    string? Reason = null)
    : IRequest<Result<ReturnResultDto>>, IAffectsDashboardStats, IPostsToBooks, Vouchers.INeedsApproval
{
    /// <summary>
    /// Amount starts at zero; Lookup works out the real total from the database.
    /// </summary>
    Vouchers.ApprovalTicket Vouchers.INeedsApproval.Approval => new(
        "debit-note", ApprovalAction.Create, decimal.Zero,
        Reason ?? "Goods sent back", Date)
    {
        Lookup = async (db, ct) =>
        {
            var lines = await db.PurchaseInvoiceLines.Where(l => l.PurchaseInvoiceId == BillId).ToListAsync(ct);
            // Each returned quantity is multiplied by the unit price of the first bill line for
            // that product, e.g. 3 × 10 = 30; products not on the bill add 0.
            var total = Lines.Sum(r => r.Quantity * (lines.FirstOrDefault(l => l.ProductId == r.ProductId)?.UnitPrice ?? 0));
            return new(total);
        }
    };

    /// <summary>
    /// The return's own date, or null when none was given.
    /// </summary>
    public DateTime? PostingDate => Date;
}
