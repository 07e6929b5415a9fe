using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Purchases;

/// <summary>Linked-documents checks shared by the Import GD handlers — a link
/// is reversed from its follow-on document first (cancel that one first), so
/// cancelling a GD can't desynchronize it from a landed cost already spread
/// over its bill.</summary>
internal static class ImportGdChecks
{
    /// <summary>
    /// Returns the document number of one live landed cost over the bill, or null when none;
    /// soft-deleted landed costs never block.
    /// </summary>
    public static async Task<string?> LandedCostOnAsync(
        IApplicationDbContext db,
        Guid companyId,
        Guid billId,
        CancellationToken ct)
    {
        // Substring match on the serialized PurchasesJson. Any landed cost
        // that spread this bill's cost is a live link.
        string id = billId.ToString();
        // Only one number comes back even if several landed costs match, with no set order among
        // them.
        return await db.LandedCosts
            .AsNoTracking()
            .Where(l => l.CompanyId == companyId && !l.IsDeleted
                && l.PurchasesJson.Contains(id))
            .Select(l => l.DocumentNumber)
            .FirstOrDefaultAsync(ct);
    }
}
