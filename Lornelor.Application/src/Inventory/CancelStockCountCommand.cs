using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Inventory;

/// <summary>
/// Cancel a stock count. Voiding a POSTED count reverses the stock movements
/// and the write-down/gain journal — a value correction that wants one pair of
/// eyes, so it sits behind maker–checker. A DRAFT count was never posted, so it
/// cancels on the spot without one.
/// </summary>
public sealed record CancelStockCountCommand(Guid CountId, DateTime Date)
    : IRequest<Result>, IPostsToBooks, INeedsApproval
{
    ApprovalTicket INeedsApproval.Approval => new(
        Document: "stock-count",
        Action: ApprovalAction.Cancel,
        Amount: decimal.Zero,
        Description: "",
        Date: Date,
        TargetId: CountId)
    {
        Lookup = async (db, ct) =>
        {
            // Amount here is the sum of shortage and surplus, not their difference: a shortage of
            // 120 and a surplus of 30 gives 150.
            var facts = await db.StockCounts.AsNoTracking()
                .Where(c => c.Id == CountId)
                .Select(c => new ApprovalFacts(
                    c.ShortageValue + c.SurplusValue,
                    c.DocumentNumber))
                .FirstOrDefaultAsync(ct);
            // A count that is not found yields empty facts rather than null.
            return facts ?? new ApprovalFacts();
        }
    };

    /// <summary>
    /// The cancellation date, not the count's own date, is the posting date.
    /// </summary>
    public DateTime? PostingDate => Date;
}
