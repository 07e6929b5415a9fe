#nullable disable warnings

using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Common;

/// <summary>
/// Resolves which tenant a request is working in: the company passed in explicitly, otherwise
/// the one the current request scope carries. Handlers ask here instead of reading
/// <c>Companies.FirstOrDefault()</c>, which is either tenant's company the moment there are two.
/// </summary>
internal static class CompanyContext
{
    /// <summary>Null for anonymous requests (logins, account-lookup, recovery).</summary>
    public static async Task<Company?> GetActiveCompanyAsync(
        IApplicationDbContext context, CancellationToken cancellationToken = default, Guid? companyId = null)
    {
        // An explicit non-empty id wins over the request scope. Guid.Empty counts as absent, so
        // passing it never looks up a company with that id.
        var id = ResolveCompanyId(companyId);
        if (id is not { } companyId0) return null;

        // Soft-deleted companies resolve to null, exactly like an anonymous request.
        return await context.Companies
            .FirstOrDefaultAsync(c => c.Id == companyId0 && !c.IsDeleted, cancellationToken);
    }

    /// <summary>
    /// The same company as <see cref="GetActiveCompanyAsync"/>, for the places a missing one has
    /// to end the query: the record being looked at is not one the caller's company can see, so
    /// the answer is "not there" rather than someone else's row.
    /// </summary>
    public static async Task<(Company? Company, string? Error)> RequireActiveCompanyAsync(
        IApplicationDbContext context, CancellationToken cancellationToken = default, Guid? companyId = null)
    {
        var company = await GetActiveCompanyAsync(context, cancellationToken, companyId);
        // Callers read Error when Company is null; the two are never both set.
        return company is null
            ? (null, "No active company for this account. Please sign in again.")
            : (company, null);
    }

    /// <summary>
    /// The warehouse a company's own rows default to: its marked default, otherwise its first.
    /// Null when the company has none.
    /// </summary>
    public static async Task<Warehouse?> GetDefaultWarehouseAsync(
        IApplicationDbContext context, Guid companyId, CancellationToken cancellationToken = default)
        => await context.Warehouses
                .FirstOrDefaultAsync(w => w.CompanyId == companyId && w.IsDefault && !w.IsDeleted, cancellationToken)
           ?? await context.Warehouses
                .FirstOrDefaultAsync(w => w.CompanyId == companyId && !w.IsDeleted, cancellationToken);

    /// <summary>True when a record's company matches the company the request works in.</summary>
    public static bool Owns(Guid entityCompanyId, Guid? expectedCompanyId = null)
        => ResolveCompanyId(expectedCompanyId) is { } id && id == entityCompanyId;

    /// <summary>
    /// Both the argument and the ambient scope treat Guid.Empty as "no company". Owns therefore
    /// returns false rather than matching rows whose company id is empty.
    /// </summary>
    static Guid? ResolveCompanyId(Guid? companyId)
    {
        if (companyId.HasValue && companyId != Guid.Empty) return companyId;
        var current = CurrentCompanyAccessor.CompanyId;
        return current is { } c && c != Guid.Empty ? c : null;
    }
}
