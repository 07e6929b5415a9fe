using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common.Exceptions;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// Runs imports on the server instead of in the browser.
///
/// The record is held two ways. The pieces you ask about while it's running are in
/// memory, behind a lock — Done, Total, the rows saved — because asking them every
/// second and having them run a database query would be silly. It's gone when the
/// server restarts; MarkInterruptedAsync then marks the jobs that were running as
/// interrupted.
///
/// What came out of it — the tally, the result, and which rows are in already — is
/// written to the database too, and that's what you get asked about AFTER it finishes.
///
/// Per company. Two imports into one company would save over each other's rows and
/// report on each other's totals, so a company has one running job at a time.
/// </summary>
public static class ImportJobs
{
    /// <summary>How long a finished import's record is kept; see OldJobs.</summary>
    public static readonly TimeSpan KeptFor = TimeSpan.FromDays(30);

    /// <summary>
    /// One entry per company, holding its latest job; a finished job stays here until a new start
    /// replaces it or Forget removes it.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, Live> Jobs = new();

    /// <summary>
    /// Which job the current ASYNC CONTEXT is running. Set around the Send that
    /// runs it, so the progress it reports is credited to that job and never to
    /// one started elsewhere.
    /// </summary>
    private static readonly AsyncLocal<Guid?> Current = new();

    /// <summary>
    /// Enums in ResultJson are stored as names, and ToStatus reads them back with these same
    /// options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private sealed class Live(ImportJobStatus status)
    {
        /// <summary>
        /// Guards Status, Saved and Version together, so a snapshot never pairs a status with rows
        /// from another moment.
        /// </summary>
        public readonly object Gate = new();
        public ImportJobStatus Status = status;

        /// <summary>The rows saved so far.</summary>
        public readonly SortedSet<int> Saved = new();

        /// <summary>Moves on with every change, so a writer can tell whether there is anything new to write.</summary>
        public int Version;
    }

    /// <summary>
    /// Read without the lock; Status is only ever replaced whole, so this sees one complete status
    /// or the next.
    /// </summary>
    public static ImportJobStatus? Of(Guid companyId) =>
        Jobs.TryGetValue(companyId, out var job) ? job.Status : null;

    /// <summary>
    /// Starts a job, or returns null if this company already has one running.
    /// One AddOrUpdate, so two concurrent uploads can't both pass the check and
    /// both go on to save into the same company.
    /// </summary>
    internal static ImportJobStatus? TryStart(Guid companyId, ImportKind kind, string startedBy, DateTime now)
    {
        var job = new Live(new ImportJobStatus(Guid.NewGuid(), kind, true, 0, 0, startedBy, now, null, null, null, null, null, false));
        // AddOrUpdate returns the value left in the map: a running old job stays and the reference
        // comparison fails, while a finished one is replaced by the new job.
        return Jobs.AddOrUpdate(companyId, job, (_, old) => old.Status.Running ? old : job) == job
            ? job.Status : null;
    }

    /// <summary>Drops the record IF it is still this job's — never yanks one another import put there.</summary>
    internal static void Forget(Guid companyId, Guid jobId)
    {
        // The KeyValuePair overload removes only while the value is still this job, in case
        // another start replaced it after the check.
        if (Jobs.TryGetValue(companyId, out var job) && job.Status.JobId == jobId)
            Jobs.TryRemove(new KeyValuePair<Guid, Live>(companyId, job));
    }

    /// <summary>Forgets every company's job.</summary>
    public static void ForgetAll() => Jobs.Clear();

    /// <summary>Reports progress from the job's own async context; anywhere else it is ignored.</summary>
    internal static void Report(Guid companyId, int done, int total)
    {
        // Ignored outside RunningAs and after Finish, so late reports can't change a finished job.
        if (Running(companyId) is not { } job) return;
        lock (job.Gate)
        {
            // A new record instance, so a status already handed out by Snapshot or Of never
            // changes under its reader.
            job.Status = job.Status with { Done = done, Total = total };
            job.Version++;
        }
    }

    /// <summary>Records the rows the job running in this async context has saved. After every saved batch.</summary>
    internal static void Saved(Guid companyId, IEnumerable<int> rowNumbers)
    {
        if (Running(companyId) is not { } job) return;
        lock (job.Gate)
        {
            foreach (var row in rowNumbers)
                job.Saved.Add(row);

            job.Version++;
        }
    }

    /// <summary>The job the running task itself stands for, if its record is there and still running.</summary>
    private static Live? Running(Guid companyId)
    {
        if (Current.Value is not { } jobId) return null;
        return Jobs.TryGetValue(companyId, out var job) && job.Status.JobId == jobId && job.Status.Running
            ? job : null;
    }

    /// <summary>Ends the job with the status <paramref name="how"/> makes of it; another job's record is left alone.</summary>
    internal static void Finish(Guid companyId, Guid jobId, Func<ImportJobStatus, ImportJobStatus> how)
    {
        if (!Jobs.TryGetValue(companyId, out var job) || job.Status.JobId != jobId) return;
        lock (job.Gate)
        {
            // Running is cleared after how runs, so how can never leave the job running; the
            // version bump gives the final write something to write.
            job.Status = how(job.Status) with { Running = false };
            job.Version++;
        }
    }

    /// <summary>Marks the current async context as running the job until the result is disposed.</summary>
    internal static IDisposable RunningAs(Guid jobId)
    {
        Current.Value = jobId;
        return new Reset();
    }

    private sealed class Reset : IDisposable
    {
        public void Dispose() => Current.Value = null;
    }

    /// <summary>The job's status, its saved rows as ranges and its version, read together under the lock.</summary>
    internal static (ImportJobStatus Status, string? SavedRows, int Version)? Snapshot(Guid companyId, Guid jobId)
    {
        if (!Jobs.TryGetValue(companyId, out var job) || job.Status.JobId != jobId) return null;
        lock (job.Gate)
        {
            // No saved rows gives null rather than an empty string.
            return (job.Status, job.Saved.Count == 0 ? null : Ranges(job.Saved), job.Version);
        }
    }

    /// <summary>Copies a status onto the job's database record.</summary>
    internal static void CopyTo(ImportJob row, ImportJobStatus status, string? savedRows)
    {
        row.Progress(status.Done, status.Total, savedRows);
        if (status.Result is { } result)
            row.SetResult(result.Added, result.Updated, result.Skipped, result.LeftOut, result.Failed.Count,
                JsonSerializer.Serialize(result, Json));
        // A question takes precedence over an error, so a job that asked is stored as "asking".
        if (!status.Running)
            row.Finish(status.Question is not null ? "asking" : status.Error is not null ? "failed" : "finished",
                status.FinishedAt ?? DateTime.Now, status.Error, status.QuestionTitle, status.Question);
    }

    /// <summary>The status a job's database record describes, for when it is no longer in memory.</summary>
    internal static ImportJobStatus ToStatus(ImportJob row)
    {
        ImportRunResult? result = null;
        if (row.ResultJson is { Length: > 0 } json)
        {
            try
            {
                result = JsonSerializer.Deserialize<ImportRunResult>(json, Json);
            }
            catch (JsonException)
            {
                // Falls back to the counts kept beside it.
            }

            // Also reached when deserializing gives null; the rebuilt result has no rows and zeros
            // for the rest.
            result ??= new ImportRunResult(row.Added, row.Updated, row.Skipped,
                Array.Empty<ImportRowResult>(), row.LeftOut, 0, 0);
        }

        // A Kind that no longer parses becomes the enum's default value.
        return new ImportJobStatus(row.Id, Enum.TryParse<ImportKind>(row.Kind, out var kind) ? kind : default,
            row.IsRunning, row.Done, row.Total, row.StartedBy, row.StartedAt, row.FinishedAt, result,
            row.Error, row.QuestionTitle, row.Question, row.Status == "interrupted");
    }

    public static async Task<int> MarkInterruptedAsync(IApplicationDbContext db, DateTime now, CancellationToken ct)
    {
        // Every row still "running" is marked without looking at memory, so this belongs before
        // any import starts.
        var jobs = await db.ImportJobs.Where(j => j.Status == "running").ToListAsync(ct);
        foreach (var row in jobs)
            row.Finish("interrupted", now, InterruptedMessage(row), null, null);
        if (jobs.Count > 0) await db.SaveChangesAsync(ct);
        return jobs.Count;
    }

    public static string InterruptedMessage(ImportJob job)
    {
        ImportKind? kind = Enum.TryParse<ImportKind>(job.Kind, out var parsed) ? parsed : null;
        var title = kind is { } known ? ImportLayouts.Title(known) : "the file";
        var message = $"The import of {title} started by {job.StartedBy} at " +
            $"{job.StartedAt:dd MMM yyyy HH:mm} was stopped: the LORNELOR server restarted while it was " +
            "being saved.";
        var saved = SavedCount(job.SavedRows);

        // This fires only when nothing was saved; an all-or-nothing kind with saved rows falls
        // through to the general message.
        if (kind is { } k && ImportLayouts.IsAllOrNothing(k) && saved == 0)
            return message + " The " + (k == ImportKind.PurchaseInvoices ? "bills" : "invoices") + " " +
                "are saved all together or not at all, so nothing from this file was saved. Upload the " +
                "same file again to import it.";

        if (saved == 0)
            return message + " Nothing from this file had been saved yet. Upload the same file again " +
                "to import it.";

        return $"{message} {(saved == 1 ? "Row" : "Rows")} {job.SavedRows} of the file had already " +
            $"been saved ({saved:N0} {(saved == 1 ? "row" : "rows")}); the rest were not. Uploading " +
            "the same file again is safe: what is already in LORNELOR shows as Skip (already imported) " +
            "and only the rest is added.";
    }

    /// <summary>
    /// Jobs old enough that nobody is asking about them any more: started more than
    /// KeptFor ago, and NEVER a running one.
    /// </summary>
    public static IQueryable<ImportJob> OldJobs(IApplicationDbContext db, DateTime now)
    {
        var cutoff = now - KeptFor;
        // The cutoff is on StartedAt: with KeptFor at 30 days, a job started 31 days ago goes even
        // if it finished yesterday.
        return db.ImportJobs.Where(j => j.Status != "running" && j.StartedAt < cutoff);
    }

    /// <summary>
    /// "1-5, 9, 12-30" from the row numbers: consecutive runs collapsed, so a big
    /// file costs what it actually says rather than a number per row.
    /// </summary>
    public static string Ranges(IEnumerable<int> rows)
    {
        var parts = new List<string>();
        int? start = null;
        int? end = null;
        // Duplicates and input order don't matter: 3, 1, 2, 2, 7 gives "1-3, 7". No rows gives an
        // empty string.
        foreach (var row in rows.Distinct().Order())
        {
            if (end is { } last && row == last + 1)
            {
                end = row;
                continue;
            }

            // Closes the previous run before this row starts a new one.
            if (start is { } first)
                parts.Add(first == end ? $"{first}" : $"{first}-{end}");
            start = end = row;
        }

        // The last run is still open when the loop ends.
        if (start is { } from)
            parts.Add(from == end ? $"{from}" : $"{from}-{end}");
        return string.Join(", ", parts);
    }

    /// <summary>How many rows Ranges describes, counting a range of ten thousand as ten thousand.</summary>
    private static int SavedCount(string? ranges)
    {
        if (string.IsNullOrWhiteSpace(ranges)) return 0;
        var count = 0;
        foreach (var part in ranges.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Example: "1-3, 5" counts 3 + 1 = 4; a part that doesn't parse counts nothing.
            var ends = part.Split('-');
            if (ends.Length == 2 && int.TryParse(ends[0], out var from) && int.TryParse(ends[1], out var to))
                count += to - from + 1;
            else if (int.TryParse(part, out _))
                count++;
        }

        return count;
    }
}
