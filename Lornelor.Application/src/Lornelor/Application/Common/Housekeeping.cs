using System.Linq.Expressions;

using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Common;

/// <summary>
/// Housekeeping for rows that are not live data and only grow.
///
/// An EmailCode is written per sign-in and nothing else reaps them. Dashboard snapshots are
/// superseded once a newer day exists, and some are marked deleted. Both are removed here
/// by a recurring delete.
///
/// Codes go two days after they were sent, which keeps the login row intact for support.
/// </summary>
public static class Housekeeping
{
    /// <summary>
    /// Row counts removed by each purge.
    /// </summary>
    public sealed record Removed(int EmailCodes, int DashboardCopies);

    /// <summary>
    /// Codes use an exact 48-hour cutoff from nowUtc; snapshots use whole days from today.
    /// </summary>
    public static async Task<Removed> RunAsync(
        IApplicationDbContext db, DateTime nowUtc, DateTime today, CancellationToken ct)
    {
        var codesBefore = nowUtc.AddDays(-2);
        // The comparison is strict, so a code sent exactly two days ago survives until the next
        // run.
        var codes = await db.PurgeAsync<EmailCode>(c => c.SentUtc < codesBefore, ct);

        // Snapshots from before yesterday are superseded; deleted ones go whatever their day.
        var snapshotsBefore = today.Date.AddDays(-1);
        // Example: with today on day 10, snapshots for days 9 and 10 stay and day 8 and earlier
        // go.
        var copies = await db.PurgeAsync<DashboardStatsSnapshot>(s => s.StatsDate < snapshotsBefore || s.IsDeleted, ct);
        return new Removed(codes, copies);
    }
}
