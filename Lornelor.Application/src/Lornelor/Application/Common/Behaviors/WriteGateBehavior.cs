using System.Collections.Concurrent;
using MediatR;

namespace Lornelor.Application.Common.Behaviors;

/// <summary>
/// One write at a time per business, in line order.
///
/// Several registers of one business saving at once could each read the same document number;
/// waiting here makes two saves of a business one after the other, and moves the wait off the
/// database.
///
/// A wait only gives up after <see cref="MaxWait"/> — past that something upstream is wedged and
/// a reported failure is better than queueing forever — and the give-up propagates, nothing
/// swallowed.
///
/// Reads are not bound by this gate, nor are requests marked to run outside it.
/// </summary>
public sealed class WriteGateBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    /// <summary>
    /// Static, so one gate per business covers every pipeline instance in this process, but not
    /// other processes. Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> ShopGates = new();
    /// <summary>
    /// Requests with no company in scope all share this one gate.
    /// </summary>
    private static readonly SemaphoreSlim NoShopGate = new(1, 1);

    /// <summary>
    /// True while a handler runs — that handler's own nested mediator calls ride along rather
    /// than queueing behind their own caller. Flows with the async context, so a parallel query
    /// another handler does is unaffected.
    /// </summary>
    private static readonly AsyncLocal<bool> Inside = new();

    // How long a write queues behind the business's other writes of this process before the
    // gate gives up with a message instead of waiting forever. Settable, e.g. for tests.
    public static TimeSpan MaxWait { get; set; } = TimeSpan.FromMinutes(3);

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        // Nested calls, reads and requests that run outside the gate are not queued.
        if (Inside.Value || RequestKinds.IsRead(typeof(TRequest)) || request is IRunsOutsideSaveGate)
            return await next();

        var gate = CurrentCompanyAccessor.CompanyId is { } companyId
            ? ShopGates.GetOrAdd(companyId, _ => new SemaphoreSlim(1, 1))
            : NoShopGate;

        // A timeout throws before the gate is held. Cancellation throws
        // OperationCanceledException. In either case there is nothing to release.
        if (!await gate.WaitAsync(MaxWait, cancellationToken))
            throw new TimeoutException(
                "Another save for this business is still running. Wait a moment and try again.");
        try
        {
            // Set only after the gate is held, so only calls made within this handler skip the
            // queue.
            Inside.Value = true; // AsyncLocal — copied to the task next() awaits, then gone with it
            return await next();
        }
        finally
        {
            // Reset before releasing so the next holder starts outside.
            Inside.Value = false;
            gate.Release();
        }
    }
}
