using System.Threading;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Exceptions;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Import;

/// <summary>
/// Runs an import somewhere the upload doesn't have to stay open for.
///
/// The upload used to do both: it held the connection while the file came in and while
/// LORNELOR worked through it, and reported the result on the way out. Now the job is
/// registered, its record saved, and the import runs in its own scope off the request,
/// while its tally is written to the record as it goes.
/// </summary>
public sealed class StartImportJobCommandHandler(
    IRequestScopeFactory scopes, ICurrentUserService user, IDateTimeProvider clock,
    IApplicationDbContext db)
    : IRequestHandler<StartImportJobCommand, Result<Guid>>
{
    /// <summary>
    /// How often the tally is written while a job is running. A property rather than
    /// a const, so it can be changed.
    /// </summary>
    internal static TimeSpan WriteEvery { get; set; } = TimeSpan.FromSeconds(1);

    public async Task<Result<Guid>> Handle(StartImportJobCommand request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<Guid>();

        if (request.Sheet?.Headers is null || request.Sheet.Rows is null)
            return Result.Failure<Guid>("Choose a sheet to import.");

        // Falls back to the username when there is no full name.
        var startedBy = string.IsNullOrWhiteSpace(user.FullName) ? user.Username : user.FullName;
        if (ImportJobs.TryStart(companyId, request.Kind, startedBy, clock.LocalNow) is not { } job)
        {
            // TryStart returns null only when a running job holds the company.
            var active = ImportJobs.Of(companyId)!;
            return Result.Failure<Guid>(
                $"An import of {ImportLayouts.Title(active.Kind)} started by {active.StartedBy} " +
                $"at {active.StartedAt:HH:mm} is still being saved. " +
                "Wait for it to finish, then import this file.");
        }

        // The job's record, before anything runs: the writer only updates a row that is there.
        try
        {
            // An empty user id is stored as null.
            db.ImportJobs.Add(new ImportJob(job.JobId, companyId, request.Kind.ToString(), startedBy ?? string.Empty,
                user.UserId is { } uid && uid != Guid.Empty ? uid : null, job.StartedAt));
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Without this, the company would stay blocked by a job that has no record.
            ImportJobs.Forget(companyId, job.JobId);
            return Result.Failure<Guid>("The import couldn't be started: " + ex.GetBaseException().Message);
        }
        catch (OperationCanceledException)
        {
            ImportJobs.Forget(companyId, job.JobId);
            throw;
        }

        // Created here and disposed by the task, because the request's scope ends when this
        // returns.
        var scope = scopes.CreateScope();
        _ = Task.Run(async () =>
        {
            await using var _ = scope;
            // Set inside Task.Run, so only this task's async context is marked as the job.
            using var running = ImportJobs.RunningAs(job.JobId);
            var writer = new JobWriter(scope.ServiceProvider, companyId, job.JobId);
            using var stop = new CancellationTokenSource();
            // Started before the import so the tally is written while it runs.
            var writing = writer.KeepWritingAsync(stop.Token);
            try
            {
                Result<ImportRunResult> result;
                try
                {
                    var sender = scope.ServiceProvider.GetRequiredService<ISender>();
                    result = await sender.Send(new RunImportCommand(request.Kind, request.Sheet!, request.Existing, request.AsOf,
                            request.PeriodConfirmed, request.LookAlikesConfirmed),
                        CancellationToken.None);
                }
                catch (ConfirmationRequiredException ask)
                {
                    ImportJobs.Finish(companyId, job.JobId,
                        j => j with { QuestionTitle = ask.Title, Question = ask.Message, FinishedAt = clock.LocalNow });
                    return;
                }
                catch (Exception ex)
                {
                    ImportJobs.Finish(companyId, job.JobId,
                        j => j with { Error = "The import stopped: " + ex.GetBaseException().Message,
                                      FinishedAt = clock.LocalNow });
                    return;
                }

                ImportJobs.Finish(companyId, job.JobId, j => result.IsFailure
                    ? j with { Error = result.Error, FinishedAt = clock.LocalNow }
                    : j with { Result = result.Value, FinishedAt = clock.LocalNow });
            }
            finally
            {
                // Task.Delay throws TaskCanceledException, an OperationCanceledException, on stop.
                // The final write starts only after the loop ends, so _written is never touched by
                // two writes at once.
                stop.Cancel();
                try { await writing; } catch (OperationCanceledException) { }
                // With CancellationToken.None so the finished status lands even though the loop
                // was stopped.
                await writer.WriteAsync(CancellationToken.None);
            }
        });

        // Returns as soon as the job is registered; the outcome is read from the job later.
        return Result.Success(job.JobId);
    }

    /// <summary>
    /// Writes a running job's tally to its record, from a scope of its own rather
    /// than the request that started the job.
    /// </summary>
    private sealed class JobWriter(IServiceProvider services, Guid companyId, Guid jobId)
    {
        /// <summary>The tally that was last written, so nothing is written until it moves on.</summary>
        private int _written = -1;

        /// <summary>Writes the tally every WriteEvery until the import stops.</summary>
        public async Task KeepWritingAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // Waits first, so the first write comes one WriteEvery after the start.
                await Task.Delay(WriteEvery, ct);
                await WriteAsync(ct);
            }
        }

        /// <summary>
        /// Writes the tally for one job to its record, if it has moved on since the
        /// last write. From the JOB'S OWN scope rather than the request that started it.
        /// </summary>
        public async Task WriteAsync(CancellationToken ct)
        {
            // Null when another job has taken the company's entry; an unchanged version means
            // nothing new.
            if (ImportJobs.Snapshot(companyId, jobId) is not { } snapshot || snapshot.Version == _written)
                return;
            var (status, savedRows, version) = snapshot;
            try
            {
                // A fresh scope per write, so each save uses its own context.
                await using var scope = services.GetService<IRequestScopeFactory>()?.CreateScope()
                    ?? services.GetRequiredService<IServiceScopeFactory>().CreateAsyncScope();
                var db = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
                var row = await db.ImportJobs
                    .FirstOrDefaultAsync(j => j.Id == jobId && j.CompanyId == companyId, ct);
                if (row is not null)
                {
                    ImportJobs.CopyTo(row, status, savedRows);
                    await db.SaveChangesAsync(ct);
                    // Only advanced after a save, so a missing row or a failed write is retried on
                    // the next pass.
                    _written = version;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The import goes on without a log rather than stopping for one.
            }
        }
    }
}
