using Lornelor.Shared;

namespace Lornelor.Application.Common;

/// <summary>
/// Carries "which tenant and which client is this request in" for the duration of one request,
/// for the places a company query cannot be handed the company explicitly.
///
/// Tests that drive handlers directly can wrap the test body in
/// <c>using (CurrentCompanyAccessor.Push(companyId))</c> so the company resolves to that tenant.
/// </summary>
public static class CurrentCompanyAccessor
{
    public static Guid? CompanyId => Current.Value?.CompanyId;
    public static Guid? ClientId => Current.Value?.ClientId;

    /// <summary>
    /// Enters a tenant scope and returns a handle that restores the previous scope on dispose.
    /// <c>using var _ = CurrentCompanyAccessor.Push(companyId);</c>
    /// </summary>
    public static IDisposable Push(Guid? companyId = null, Guid? clientId = null)
    {
        var previous = Current.Value;
        // Pushing null or Guid.Empty clears the scope for the block rather than keeping the outer
        // company.
        var id = companyId is { } c && c != Guid.Empty ? c : (Guid?)null;
        // A ClientId only matters with a company; it may legitimately be absent (an agent-key
        // request before the key -> client mapping is wired).
        var client = clientId is { } k && k != Guid.Empty
            ? (Guid?)k
            : previous is { } p && p.CompanyId == id ? p.ClientId
            : null;
        // With no company the client is dropped too. An omitted client carries over only when the
        // outer scope names the same company.
        Current.Value = id is null ? null : new Scope(id, client);
        return new Pop(previous);
    }

    /// <summary>
    /// AsyncLocal keeps each request's scope to its own async flow. Push is synchronous, so its
    /// write is visible to the caller that awaits after it.
    /// </summary>
    static readonly AsyncLocal<Scope?> Current = new();

    sealed record Scope(Guid? CompanyId, Guid? ClientId);

    sealed class Pop(Scope? previous) : IDisposable
    {
        bool _disposed;

        public void Dispose()
        {
            // A second Dispose is ignored, so it cannot overwrite a scope pushed after the first
            // one.
            if (_disposed) return;
            _disposed = true;
            Current.Value = previous;
        }
    }
}
