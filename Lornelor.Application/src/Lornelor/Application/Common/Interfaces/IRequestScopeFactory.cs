using Microsoft.Extensions.DependencyInjection;

namespace Lornelor.Application.Common.Interfaces;

/// <summary>
/// Opens a DI scope that carries the caller's request context, for background work
/// triggered by a request.
/// </summary>
public interface IRequestScopeFactory
{
    /// <summary>
    /// AsyncServiceScope is IAsyncDisposable; dispose it with await using when the work ends.
    /// </summary>
    AsyncServiceScope CreateScope();
}
