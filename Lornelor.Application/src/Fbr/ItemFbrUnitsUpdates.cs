/*
 * Keeps each business's background FBR-units run in a static dictionary keyed by company id. The
 * start handler claims the slot with TryStart and then sends CheckItemFbrUnitsCommand with Apply
 * set on a thread-pool task in its own scope. While that runs, the check handler reports through
 * Progress and the start task records the outcome with Finish. The query handler and the
 * notification text read it back through Of.
 */
using System.Collections.Concurrent;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// The FBR-units check and update for items, run in the background. Per business, in memory.
/// Starting again while one runs says it's already running; the user who started it gets a
/// notification when it's done.
/// </summary>
public static class ItemFbrUnitsUpdates
{
    /// <summary>
    /// Entries are immutable records that get replaced whole, so a reader always sees one
    /// consistent status.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, ItemFbrUnitsUpdateStatus> Status = new();

    public static ItemFbrUnitsUpdateStatus Of(Guid companyId)
        => Status.GetValueOrDefault(companyId, ItemFbrUnitsUpdateStatus.None);

    /// <summary>
    /// AddOrUpdate returns whatever ends up stored, so this returns true only when the new running
    /// instance won: either there was no entry or the old run had finished. A running entry is kept
    /// as is, so the reference check fails.
    /// </summary>
    internal static bool TryStart(Guid companyId)
    {
        var running = new ItemFbrUnitsUpdateStatus(true, "Starting…", null, null, null);
        return ReferenceEquals(
            Status.AddOrUpdate(companyId, running, (_, old) => old.Running ? old : running),
            running);
    }

    /// <summary>
    /// The write happens only while a run is active, so a late progress call after Finish doesn't
    /// bring the run back to life.
    /// </summary>
    internal static void Progress(Guid companyId, string text)
    {
        if (Status.TryGetValue(companyId, out var old) && old.Running)
        {
            Status[companyId] = old with { Progress = text };
        }
    }

    /// <summary>
    /// This overwrites any state, clears Progress and stamps the local time, which lets the next
    /// TryStart succeed.
    /// </summary>
    internal static void Finish(Guid companyId, ItemFbrUnitsReport? report, string? error)
        => Status[companyId] = new ItemFbrUnitsUpdateStatus(false, null, report, error, DateTime.Now);
}

public sealed record StartItemFbrUnitsUpdateCommand : IRequest<Result<string>>;

public sealed class StartItemFbrUnitsUpdateCommandHandler(IRequestScopeFactory scopes, ICurrentUserService user)
    : IRequestHandler<StartItemFbrUnitsUpdateCommand, Result<string>>
{
    public Task<Result<string>> Handle(StartItemFbrUnitsUpdateCommand request, CancellationToken cancellationToken)
    {
        var denial = PermissionGuard.Deny(user, "CanEditProduct", "change items");
        if (denial is not null)
        {
            return Task.FromResult(Result.Failure<string>(denial));
        }

        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return Task.FromResult(Result.Failure<string>("No active company for this account. Please sign in again."));
        }

        // A second start counts as success with a message, not as a failure.
        if (!ItemFbrUnitsUpdates.TryStart(companyId))
        {
            return Task.FromResult(Result.Success("Already updating FBR units; a message comes up when it's done."));
        }

        // The background task owns this scope and disposes it with await using. The user id is
        // read now, before the handler returns.
        var scope = scopes.CreateScope();
        var userId = user.UserId;

        // The task is discarded and catches its own errors, so the handler returns at once. Send
        // gets no token, so cancelling the request doesn't stop the run.
        _ = Task.Run(async () =>
        {
            await using var work = scope;
            ItemFbrUnitsReport? report = null;
            string? error = null;

            try
            {
                // With Apply true, the command repeats its own permission check, which runs in the
                // new scope.
                var result = await work.ServiceProvider.GetRequiredService<ISender>()
                    .Send(new CheckItemFbrUnitsCommand(true));

                if (result.IsFailure)
                {
                    error = result.Error;
                }
                else
                {
                    report = result.Value;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            // The status is made final before notifying, so a failed notification still leaves the
            // result readable.
            ItemFbrUnitsUpdates.Finish(companyId, report, error);

            // With no user id there is nobody to notify.
            if (userId is { } notifyUser)
            {
                try
                {
                    var db = work.ServiceProvider.GetRequiredService<IApplicationDbContext>();
                    var devices = work.ServiceProvider.GetRequiredService<IDeviceService>();
                    db.UserNotifications.Add(new UserNotification(
                        companyId, notifyUser,
                        "FBR units updated",
                        ItemFbrUnitsUpdates.Of(companyId).Summary ?? "",
                        "products",
                        null, false, devices.DeviceId, "system"));
                    await db.SaveChangesAsync(CancellationToken.None);
                }
                catch (Exception)
                {
                    // The status still holds the result.
                }
            }
        });

        return Task.FromResult(Result.Success(
            "Updating FBR units in the background. Keep working; a message comes up when it's done."));
    }
}

public sealed record GetItemFbrUnitsUpdateQuery : IRequest<Result<ItemFbrUnitsUpdateStatus>>;

public sealed class GetItemFbrUnitsUpdateQueryHandler : IRequestHandler<GetItemFbrUnitsUpdateQuery, Result<ItemFbrUnitsUpdateStatus>>
{
    public Task<Result<ItemFbrUnitsUpdateStatus>> Handle(GetItemFbrUnitsUpdateQuery request, CancellationToken cancellationToken)
        => Task.FromResult(TenantScope.TryGetCompanyId(out var companyId)
            ? Result.Success(ItemFbrUnitsUpdates.Of(companyId))
            : Result.Failure<ItemFbrUnitsUpdateStatus>("No active company for this account. Please sign in again."));
}

public sealed record ItemFbrUnitsUpdateStatus(
    bool Running,
    string? Progress,
    ItemFbrUnitsReport? Report,
    string? Error,
    DateTime? FinishedAt)
{
    public static ItemFbrUnitsUpdateStatus None { get; } = new(false, null, null, null, null);

    /// <summary>
    /// Wrong minus Fixed counts items that are wrong but weren't changed. For example, Fixed 3,
    /// Checked 10, AlreadyRight 5, Wrong 4 and NotChecked 1 give "3 of 10 corrected", "5 already",
    /// "1 still need you" and "1 weren't checked". With neither a report nor an error, as in None,
    /// the result is null.
    /// </summary>
    public string? Summary => Error is null && Report is { } r
        ? $"FBR units updated: {r.Fixed} of {r.Checked} item(s) corrected."
          + (r.AlreadyRight > 0 ? $" {r.AlreadyRight} already as per FBR." : "")
          + (r.Wrong - r.Fixed > 0 ? $" {r.Wrong - r.Fixed} still need you: FBR takes two or more units for their HS code (choose one on the item), or the HS code isn't 8 digits." : "")
          + (r.NotChecked > 0 ? $" {r.NotChecked} weren't checked because FBR didn't answer; press Update FBR units again later." : "")
        : Error is null ? null : $"FBR units weren't updated: {Error}";
}
