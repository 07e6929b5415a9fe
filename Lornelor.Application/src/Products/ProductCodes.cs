using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Products;

/// <summary>The next product code the scheme would offer — the shared core of
/// <see cref="Lornelor.Application.Features.Products.NextProductCode"/>, also called inside
/// the save path so a barcode that still collides with a row hidden by the soft-delete
/// filter can be stepped past.</summary>
public static class ProductCodes
{
    /// <summary>
    /// Loads every code the company holds into memory. The result is only offered, not reserved, so
    /// the unique index at save time remains the final check.
    /// </summary>
    public static async Task<string> NextAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // IGNORE the model's soft-delete filter: the (CompanyId, Code) unique index has no
        // filter, so a retired row still owns its code. Without this, the scheme could
        // hand out a code the save path then refuses (BAZ-3). Counting them only makes
        // the number higher, so there can never be a duplicate.
        var codes = await db.Products.IgnoreQueryFilters()
            .Where(p => p.CompanyId == companyId)
            .Select(p => p.Code)
            .ToListAsync(ct);

        return ProductCodeSuggester.Next(codes);
    }
}
