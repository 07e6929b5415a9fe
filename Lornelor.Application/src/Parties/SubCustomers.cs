using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Parties;

/// <summary>
/// Validates the sub-customer relationship. A customer can be filed under a
/// parent customer only when that parent is itself a top-level customer (a one-level
/// hierarchy), and never under itself. Tenant-scoped and skipping deleted parties.
/// </summary>
public static class SubCustomers
{
    /// <summary>
    /// A human-readable reason why <paramref name="parentId"/> can't be the main customer
    /// for this (new or existing) customer, or <c>null</c> when it can. <paramref name="excludingCustomerId"/>
    /// is the customer being saved, which is <c>null</c> for a brand-new one.
    /// </summary>
    public static async Task<string?> RefusesAsync(
        IApplicationDbContext db, Guid companyId, Guid? excludingCustomerId, Guid? parentId, CancellationToken ct)
    {
        // No main customer chosen, including an empty Guid, means there is nothing to check.
        if (parentId is null || parentId == Guid.Empty)
            return null;

        // A new customer has a null excludingCustomerId, so this check only applies when updating an existing
        // one.
        if (parentId == excludingCustomerId)
            return "A customer can't be its own sub-customer.";

        // The main customer must exist in this company and itself be top-level.
        var main = await db.Customers.AsNoTracking()
            .Where(c => c.Id == parentId && c.CompanyId == companyId && !c.IsDeleted)
            .Select(c => new { c.Name, c.ParentCustomerId })
            .FirstOrDefaultAsync(ct);
        // Parents that are deleted or belong to another company also end up here.
        if (main is null)
            return "The main customer wasn't found.";

        if (main.ParentCustomerId is not null)
            return $"{main.Name} is itself a sub-customer. Choose a main customer.";

        // A customer that already has sub-customers can't also become one (one level only).
        var hasSubs = excludingCustomerId is { } id && await db.Customers
            .AnyAsync(c => c.ParentCustomerId == id && c.CompanyId == companyId && !c.IsDeleted, ct);
        // A new customer (null excludingCustomerId) can't have sub-customers yet, so the query is skipped and
        // this is false.
        if (hasSubs)
            return "This customer has sub-customers of its own, so it can't be a sub-customer.";

        return null; // Allowed.
    }
}
