using Microsoft.EntityFrameworkCore;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Common.Interfaces;

/// <summary>
/// The company and transaction helpers handlers call on the context, all resolving the company
/// the way <see cref="CompanyContext"/> does.
/// </summary>
public static class ApplicationDbContextExtensions
{
    /// <summary>The company the request works in, or null (anonymous requests, deleted company).</summary>
    public static Task<Company?> GetActiveCompanyAsync(this IApplicationDbContext context,
        CancellationToken cancellationToken = default, Guid? companyId = null)
        => CompanyContext.GetActiveCompanyAsync(context, cancellationToken, companyId);

    /// <summary>The company the request works in; throws when there is none.</summary>
    public static async Task<Company> RequireCompanyAsync(this IApplicationDbContext context,
        CancellationToken cancellationToken = default)
        => await CompanyContext.GetActiveCompanyAsync(context, cancellationToken)
           ?? throw new InvalidOperationException(TenantScope.MissingCompanyMessage);

    /// <summary>The id of the company the request works in; throws when there is none.</summary>
    public static Task<Guid> CurrentCompanyIdAsync(this IApplicationDbContext context,
        CancellationToken cancellationToken = default)
        => TenantScope.TryGetCompanyId(out var companyId)
            ? Task.FromResult(companyId)
            : throw new InvalidOperationException(TenantScope.MissingCompanyMessage);

    /// <summary>The company's default warehouse, else its first; null when it has none.</summary>
    public static Task<Warehouse?> GetDefaultWarehouseAsync(this IApplicationDbContext context, Guid companyId,
        CancellationToken cancellationToken = default)
        => CompanyContext.GetDefaultWarehouseAsync(context, companyId, cancellationToken);

    /// <summary>
    /// The financial year a posting works in: the one asked for, or else the one covering today
    /// (a success without a value when the company keeps no years). A year asked for must belong
    /// to the company and still be open.
    /// </summary>
    public static async Task<Result<FinancialYear?>> GetCurrentAccountingContextAsync(this IApplicationDbContext context,
        CancellationToken cancellationToken = default, Guid? financialYearId = null)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<FinancialYear?>();

        if (financialYearId is { } id && id != Guid.Empty)
        {
            var chosen = await context.FinancialYears.AsNoTracking()
                .FirstOrDefaultAsync(y => y.Id == id && y.CompanyId == companyId && !y.IsDeleted, cancellationToken);
            if (chosen is null) return Result.Failure<FinancialYear?>("The chosen financial year was not found.");
            return chosen.IsActive
                ? Result.Success<FinancialYear?>(chosen)
                : Result.Failure<FinancialYear?>($"The financial year {chosen.Name} is closed.");
        }

        var today = DateTime.Today;
        var current = await context.FinancialYears.AsNoTracking()
            .Where(y => y.CompanyId == companyId && !y.IsDeleted && y.StartDate <= today && y.EndDate >= today)
            .OrderByDescending(y => y.StartDate)
            .FirstOrDefaultAsync(cancellationToken);
        return Result.Success<FinancialYear?>(current);
    }

    /// <summary>
    /// Runs <paramref name="work"/> as one unit: its writes are kept only when it does not answer
    /// with a failed <see cref="Result"/>.
    /// </summary>
    public static Task<T> RunInTransactionAsync<T>(this IApplicationDbContext context,
        Func<CancellationToken, Task<T>> work, CancellationToken cancellationToken = default)
        => context.AllOrNothingAsync(() => work(cancellationToken),
            result => result is not Result { IsFailure: true }, cancellationToken);
}
