using Microsoft.Extensions.Logging;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Dashboard.Queries;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Dashboard;

public sealed class DashboardStatsRefreshService : IDashboardStatsRefreshService
{
    private readonly IApplicationDbContext _db;
    private readonly IAppCache _cache;
    private readonly IDateTimeProvider _dateTime;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<DashboardStatsRefreshService> _logger;

    public DashboardStatsRefreshService(
        IApplicationDbContext db,
        IAppCache cache,
        IDateTimeProvider dateTime,
        ICurrentUserService currentUser,
        ILogger<DashboardStatsRefreshService> logger)
    {
        _db = db;
        _cache = cache;
        _dateTime = dateTime;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task MarkStaleForCurrentCompanyAsync(CancellationToken cancellationToken = default)
    {
        // Without a company (null or Guid.Empty) there is nothing to scope the cache key or the
        // purge to, so the call does nothing.
        if (_currentUser.CompanyId is not { } companyId || companyId == Guid.Empty)
            return;

        // Invalidation is best effort: any exception, cancellation included, is logged and
        // swallowed, so the caller's work never fails here. If the cache removal throws, the
        // snapshot purge is skipped.
        try
        {
            // Today's cached dashboard home drops immediately, so the shop sees new
            // activity the moment it commits.
            await _cache.RemoveAsync(
                GetDashboardHomeQueryHandler.CacheKey(companyId, _dateTime.LocalNow.Date),
                cancellationToken);

            // The pre-computed day-end snapshots are served for the trend, so every day's
            // snapshot of this company is treated as stale and recomputed.
            await _db.PurgeAsync<DashboardStatsSnapshot>(s => s.CompanyId == companyId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Dashboard stats invalidation failed for company {CompanyId}.", companyId);
        }
    }
}
