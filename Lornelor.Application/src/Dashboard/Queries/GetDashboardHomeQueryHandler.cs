/*
 * Serves the dashboard home payload for the signed-in company from three tiers, tried in order: a
 * Redis string keyed by company and local day, a SQL snapshot row for the same company and day,
 * and a live build that runs eight child MediatR queries in parallel. A live result is serialized
 * once, and that JSON is written to both the SQL row and Redis, so later requests that day can
 * stop at a cache tier. Every cache read and write catches its own exceptions and logs a warning,
 * so a cache outage leads to a live build rather than a failed request. Party-limited viewers skip
 * all three tiers, and their live result is never stored.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Caching;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Application.Features.Company.Queries;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Entities;
using Microsoft.Extensions.Logging;

namespace Lornelor.Application.Features.Dashboard.Queries;

/// <summary>
/// Handles <see cref="GetDashboardHomeQuery"/>.
/// Cache cascade: Redis → SQL snapshot → live compute (chart/due stack in parallel).
/// Party-limited viewers bypass all caches (viewer-dependent series).
/// </summary>
public sealed class GetDashboardHomeQueryHandler
    : IRequestHandler<GetDashboardHomeQuery, Result<DashboardHomeDto>>
{
    /// <summary>
    /// The same options are used to serialize and to deserialize, so property names in stored
    /// payloads match what Deserialize expects.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
    };

    /// <summary>Serve SQL snapshot within this age without recomputing when Redis missed.</summary>
    private static readonly TimeSpan SqlPreferFreshWithin = TimeSpan.FromMinutes(15);

    /// <summary>Oldest SQL snapshot that is still served; older snapshots are recomputed live.</summary>
    private static readonly TimeSpan SqlMaxServeAge = TimeSpan.FromHours(6);

    /// <summary>Redis TTL.</summary>
    private static readonly TimeSpan RedisTtl = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The scope factory gives each parallel child query its own services, while _db is used only
    /// for this handler's snapshot read and upsert.
    /// </summary>
    private readonly IRequestScopeFactory       _scopeFactory;
    private readonly IAppCache                  _cache;
    private readonly IApplicationDbContext       _db;
    private readonly ICurrentUserService         _currentUser;
    private readonly IDateTimeProvider           _dateTime;
    private readonly ILogger<GetDashboardHomeQueryHandler> _logger;

    public GetDashboardHomeQueryHandler(
        IRequestScopeFactory scopeFactory,
        IAppCache cache,
        IApplicationDbContext db,
        ICurrentUserService currentUser,
        IDateTimeProvider dateTime,
        ILogger<GetDashboardHomeQueryHandler> logger)
    {
        _scopeFactory = scopeFactory;
        _cache = cache;
        _db = db;
        _currentUser = currentUser;
        _dateTime = dateTime;
        _logger = logger;
    }

    /// <summary>
    /// The key embeds the local date as yyyyMMdd, so each local day gets a fresh key and the
    /// previous day's entry is never looked up after midnight.
    /// </summary>
    public static string CacheKey(Guid companyId, DateTime localDate)
        => CacheKeys.Shop(companyId, $"dashboard:home:{localDate:yyyyMMdd}");

    public async Task<Result<DashboardHomeDto>> Handle(
        GetDashboardHomeQuery request,
        CancellationToken cancellationToken)
    {
        var companyId = _currentUser.CompanyId;
        // An empty Guid is treated the same as no company at all.
        if (companyId is null || companyId.Value == Guid.Empty)
        {
            return Result.Failure<DashboardHomeDto>("No active company for this account. Please sign in again.");
        }

        // The local calendar day, not the UTC day, selects both the Redis key and the SQL row's
        // StatsDate.
        var localDate = _dateTime.LocalNow.Date;
        var cacheKey = CacheKey(companyId.Value, localDate);
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // Per-viewer — never reuse company-shared Redis/SQL snapshot bytes.
        if (ReportGate.LimitsParties)
        {
            // This live result is returned without being written to SQL or Redis.
            return await BuildLiveAsync(cancellationToken);
        }

        // ForceRefresh skips both reads, but the fresh result is still written to both tiers
        // below.
        if (!request.ForceRefresh)
        {
            var redisHit = await TryGetFromRedisAsync(cacheKey, cancellationToken);
            if (redisHit is not null)
            {
                _logger.LogDebug(
                    "Dashboard home Redis hit for {CompanyId} in {ElapsedMs}ms.",
                    companyId.Value, sw.ElapsedMilliseconds);
                return Result.Success(redisHit with { ServedFromCache = true });
            }

            var sqlSnapshot = await TryGetFromSqlAsync(companyId.Value, localDate, cancellationToken);
            if (sqlSnapshot is not null)
            {
                // Age is measured from GeneratedAtUtc against UtcNow. At 10 minutes it is served
                // with a debug log, at 2 hours it is served with an information log, and at 7
                // hours it falls through to a live build that overwrites the row.
                var age = DateTime.UtcNow - sqlSnapshot.GeneratedAtUtc;
                if (age <= SqlMaxServeAge)
                {
                    // Copies the stored payload back into Redis, so requests within the next five
                    // minutes stop at the first tier.
                    await TrySetRedisAsync(cacheKey, sqlSnapshot.PayloadJson, cancellationToken);
                    var sqlHome = Deserialize(sqlSnapshot.PayloadJson);
                    // An unreadable payload is treated as a miss, and the live build below
                    // replaces the row.
                    if (sqlHome is not null)
                    {
                        if (age > SqlPreferFreshWithin)
                        {
                            _logger.LogInformation(
                                "Dashboard home SQL snapshot served at age {AgeMinutes:F1}m for {CompanyId} (prefer-fresh {PreferMinutes}m).",
                                age.TotalMinutes, companyId.Value, SqlPreferFreshWithin.TotalMinutes);
                        }
                        else
                        {
                            _logger.LogDebug(
                                "Dashboard home SQL hit for {CompanyId} (age {AgeSeconds:F0}s) in {ElapsedMs}ms.",
                                companyId.Value, age.TotalSeconds, sw.ElapsedMilliseconds);
                        }

                        return Result.Success(sqlHome with { ServedFromCache = true });
                    }
                }
            }
        }

        // Reached on force refresh, when both tiers miss, when the snapshot is older than six
        // hours, or when the payload cannot be read.
        var liveHome = await BuildLiveAsync(cancellationToken);
        if (liveHome.IsFailure)
        {
            return liveHome;
        }

        // One serialization feeds both tiers, so SQL and Redis hold identical JSON.
        var json = System.Text.Json.JsonSerializer.Serialize(liveHome.Value, JsonOptions);
        // Both writes swallow their own failures, so the live result is returned even if neither
        // tier is updated.
        await UpsertSqlAsync(companyId.Value, localDate, json, cancellationToken);
        await TrySetRedisAsync(cacheKey, json, cancellationToken);

        _logger.LogInformation(
            "Dashboard home live compute for {CompanyId} completed in {ElapsedMs}ms (forceRefresh={ForceRefresh}).",
            companyId.Value, sw.ElapsedMilliseconds, request.ForceRefresh);

        return Result.Success(liveHome.Value);
    }

    /// <summary>
    /// Returns null for a missing or blank value, for unparseable JSON, or for any cache exception,
    /// and the caller treats each of these as a miss.
    /// </summary>
    private async Task<DashboardHomeDto?> TryGetFromRedisAsync(string cacheKey, CancellationToken cancellationToken)
    {
        try
        {
            var raw = await _cache.GetStringAsync(cacheKey, cancellationToken);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            return Deserialize(raw);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Dashboard Redis GET failed for {CacheKey}.", cacheKey);
            return null;
        }
    }

    /// <summary>
    /// Entries expire after RedisTtl. A failed write is only logged, because Redis is an
    /// optimisation here.
    /// </summary>
    private async Task TrySetRedisAsync(string cacheKey, string json, CancellationToken cancellationToken)
    {
        try
        {
            await _cache.SetStringAsync(cacheKey, json, RedisTtl, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Dashboard Redis SET failed for {CacheKey}.", cacheKey);
        }
    }

    /// <summary>
    /// The row is only read, so change tracking is turned off. At most one row is expected per
    /// company and date.
    /// </summary>
    private async Task<DashboardStatsSnapshot?> TryGetFromSqlAsync(
        Guid companyId,
        DateTime statsDate,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _db.DashboardStatsSnapshots
                .AsNoTracking()
                .FirstOrDefaultAsync(
                    s => s.CompanyId == companyId && s.StatsDate == statsDate,
                    cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Dashboard SQL snapshot read failed for company {CompanyId}.", companyId);
            return null;
        }
    }

    /// <summary>
    /// A tracked query is used here so that an existing row is updated in place through
    /// ReplacePayload instead of being inserted a second time.
    /// </summary>
    private async Task UpsertSqlAsync(
        Guid companyId,
        DateTime statsDate,
        string json,
        CancellationToken cancellationToken)
    {
        try
        {
            var snapshot = await _db.DashboardStatsSnapshots
                .FirstOrDefaultAsync(
                    s => s.CompanyId == companyId && s.StatsDate == statsDate,
                    cancellationToken);

            // A blank username is recorded as "system", both on the snapshot and in
            // SaveChangesAsync.
            var username = string.IsNullOrWhiteSpace(_currentUser.Username)
                ? "system"
                : _currentUser.Username;

            if (snapshot is null)
            {
                _db.DashboardStatsSnapshots.Add(new DashboardStatsSnapshot(
                    companyId, statsDate, json, "api", username));
            }
            else
            {
                snapshot.ReplacePayload(json, username);
            }

            await _db.SaveChangesAsync(username, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Dashboard SQL snapshot upsert failed for company {CompanyId}.", companyId);
        }
    }

    /// <summary>
    /// Starts all eight child queries before awaiting any of them. Only a failed summary fails the
    /// whole build. Every other failed section falls back to an empty list, zero totals or blank
    /// company details.
    /// </summary>
    private async Task<Result<DashboardHomeDto>> BuildLiveAsync(CancellationToken cancellationToken)
    {
        // Each child query runs in its own request scope so they can run in parallel.
        var summaryTask      = SendInNewScopeAsync(new GetDashboardSummaryQuery(), cancellationToken);
        var companyTask      = SendInNewScopeAsync(new GetCompanyQuery(), cancellationToken);
        var salesChartTask   = SendInNewScopeAsync(new GetInvoiceChartDataQuery(7), cancellationToken);
        var purchaseChartTask = SendInNewScopeAsync(new GetPurchaseChartDataQuery(7), cancellationToken);
        var dueSummaryTask   = SendInNewScopeAsync(new GetInvoiceDueSummaryQuery(), cancellationToken);
        var upcomingDueTask  = SendInNewScopeAsync(new GetUpcomingDueInvoicesQuery(12), cancellationToken);
        var recentInvoicesTask = SendInNewScopeAsync(new GetRecentInvoicesQuery(5), cancellationToken);
        var recentPurchasesTask = SendInNewScopeAsync(new GetPurchaseDocumentsQuery(5), cancellationToken);

        // Waits for every child to finish. A child that throws, as opposed to returning a failed
        // Result, makes WhenAll rethrow, and the exception leaves Handle. The awaits after this
        // only read results that are already complete.
        await Task.WhenAll(
            summaryTask,
            companyTask,
            salesChartTask,
            purchaseChartTask,
            dueSummaryTask,
            upcomingDueTask,
            recentInvoicesTask,
            recentPurchasesTask);

        var summary = await summaryTask;
        if (summary.IsFailure)
        {
            return Result.Failure<DashboardHomeDto>(summary.Error);
        }

        // A failed company lookup leaves the name empty and the logo fields null rather than
        // failing the dashboard.
        var company = await companyTask;
        var companyName = company.IsSuccess ? company.Value.Name : string.Empty;
        var tradingName = company.IsSuccess ? company.Value.TradingName : null;
        // Prefers the trading name. For example, a blank trading name falls back to the legal
        // company name, so a company with neither shows an empty display name.
        var displayName = string.IsNullOrWhiteSpace(tradingName) ? companyName : tradingName!;
        var logoPath = company.IsSuccess ? company.Value.LogoPath : null;
        var logoUrl = company.IsSuccess ? company.Value.LogoUrl : null;
        var logoUpdatedUtc = company.IsSuccess ? company.Value.LogoUpdatedUtc : null;

        var salesChartResult = await salesChartTask;
        var purchaseChartResult = await purchaseChartTask;
        var dueSummaryResult = await dueSummaryTask;
        var upcomingDueResult = await upcomingDueTask;
        var recentInvoicesResult = await recentInvoicesTask;
        var recentPurchasesResult = await recentPurchasesTask;

        // The zero-filled InvoiceDueSummaryDto stands in for a failed due summary, so the page
        // still renders. GeneratedAt is stamped here with the UTC time of the build.
        return Result.Success(new DashboardHomeDto(
            summary.Value,
            companyName,
            displayName,
            logoPath,
            salesChartResult.IsSuccess ? salesChartResult.Value : [],
            purchaseChartResult.IsSuccess ? purchaseChartResult.Value : [],
            dueSummaryResult.IsSuccess ? dueSummaryResult.Value : new InvoiceDueSummaryDto(0, 0m, 0, 0, 0, 0, 0m),
            upcomingDueResult.IsSuccess ? upcomingDueResult.Value : [],
            recentInvoicesResult.IsSuccess ? recentInvoicesResult.Value : [],
            recentPurchasesResult.IsSuccess ? recentPurchasesResult.Value : [],
            DateTime.UtcNow,
            LogoUrl: logoUrl,
            LogoUpdatedUtc: logoUpdatedUtc));
    }

    /// <summary>
    /// Each call gets its own DI scope, so concurrent child handlers never share one instance of a
    /// scoped service. The scope is disposed once that child's Send completes.
    /// </summary>
    private async Task<Result<T>> SendInNewScopeAsync<T>(IRequest<Result<T>> request, CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        return await mediator.Send(request, cancellationToken);
    }

    /// <summary>
    /// Any exception is swallowed and returns null, and the JSON literal null also yields null.
    /// Callers treat both cases as a cache miss.
    /// </summary>
    private static DashboardHomeDto? Deserialize(string json)
    {
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<DashboardHomeDto>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }
}
