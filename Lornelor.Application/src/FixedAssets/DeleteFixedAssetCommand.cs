using MediatR;
using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.FixedAssets;

/// <summary>
/// Deletes a fixed asset. The request goes through approval and posts to the
/// books with today's date.
/// </summary>
public sealed record DeleteFixedAssetCommand(Guid AssetId)
    : IRequest<Result>, IPostsToBooks, IAffectsDashboardStats, Vouchers.INeedsApproval
{
    /// <summary>Approval ticket for the deletion; the lookup reads the asset's
    /// cost and code when they are needed.</summary>
    Vouchers.ApprovalTicket Vouchers.INeedsApproval.Approval =>
        new("fixed-asset", ApprovalAction.Delete, Decimal.Zero, "", null, AssetId)
        {
            Lookup = async (db, ct) => await db.FixedAssets
                .Where(a => a.Id == AssetId)
                .Select(a => new Vouchers.ApprovalFacts(
                    (decimal?)a.Cost, a.Code, null))
                .FirstOrDefaultAsync(ct)
                ?? new Vouchers.ApprovalFacts(null, null, null),
        };

    /// <summary>
    /// Recomputed on every read, so two reads either side of midnight give different dates. The
    /// value is the server's local date with the time at midnight, not a UTC date.
    /// </summary>
    public DateTime? PostingDate => DateTime.Today;
}
