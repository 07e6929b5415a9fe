namespace Lornelor.Application.Common.Interfaces;

/// <summary>
/// Marks the calling company's dashboard snapshot stale so it gets refreshed.
/// </summary>
public interface IDashboardStatsRefreshService
{
    /// <summary>
    /// The company comes from the current context, so this method takes no companyId.
    /// </summary>
    Task MarkStaleForCurrentCompanyAsync(CancellationToken cancellationToken = default);
}
