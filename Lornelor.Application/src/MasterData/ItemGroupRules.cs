using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.MasterData;

/// <summary>
/// Duplicate-name rule shared by the item group handlers.
/// </summary>
internal static class ItemGroupRules
{
    /// <summary>
    /// No other undeleted row in this company already has this name
    /// (case-insensitive); `except` is the Id of the row being edited, null when
    /// there is none. Returns the full error message to hand back as
    /// Result.Failure, or null if no duplicate.
    /// </summary>
    public static async Task<string?> NameTakenAsync(
        IApplicationDbContext context, Guid companyId, string name, Guid? except = null, CancellationToken ct = default)
    {
        // Loads the names and compares in memory, so matching is OrdinalIgnoreCase whatever the
        // database collation.
        var existing = await context.ItemGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId
                        && !g.IsDeleted
                        && g.Id != except)
            .Select(g => g.Name)
            .ToListAsync(ct);

        // Does no trimming itself, so callers pass an already trimmed name. "tools" counts as
        // taken by "Tools".
        return existing.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
            ? $"There's already an item group called {name}."
            : null;
    }
}
