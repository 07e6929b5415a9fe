using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Inventory;

/// <summary>What the approval board shows for a change to one opening stock line.</summary>
internal static class OpeningStockEditing
{
    /// <summary>
    /// The document number the opening stock line was posted under, or null when the line is
    /// gone (or was posted without one).
    /// </summary>
    public static Task<string?> NumberAsync(IApplicationDbContext db, Guid entryId, CancellationToken ct) =>
        db.StockLedgerEntries.AsNoTracking()
            .Where(e => e.Id == entryId)
            .Select(e => e.ReferenceNumber)
            .FirstOrDefaultAsync(ct);
}
