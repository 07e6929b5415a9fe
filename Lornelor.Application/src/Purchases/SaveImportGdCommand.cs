using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Audit;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Purchases;

/// Save an import GD (new when Id is null); posts to the books on the GD date.
public sealed record SaveImportGdCommand(Guid? Id, ImportGdInput Gd)
    : IRequest<Result<Guid>>, IAffectsDashboardStats, IPostsToBooks, IAllOrNothing
{
    /// <summary>
    /// Taken from the GD's own date rather than the time of saving. It is null when the input
    /// carries no GdDate.
    /// </summary>
    public DateTime? PostingDate => Gd.GdDate;
}

/// <summary>
/// Looks up the GD number held on a bill.
/// </summary>
internal static class ImportGdOwnership
{
    /// The number a document holds on a bill, or null if none. Only non-deleted, live (not
    /// cancelled) GDs count.
    public static Task<string?> GdNumberAsync(IApplicationDbContext db, Guid billId, CancellationToken ct) =>
        db.ImportGds.AsNoTracking()
            .Where(g => g.PurchaseInvoiceId == billId && !g.IsDeleted
                     && g.Status != ImportGdStatus.Cancelled)
            .Select(g => g.GdNumber)
            .FirstOrDefaultAsync(ct);
}
