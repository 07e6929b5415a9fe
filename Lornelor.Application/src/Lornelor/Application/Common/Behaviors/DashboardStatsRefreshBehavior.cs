using MediatR;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Common.Behaviors;

/// <summary>
/// Marks the current company's dashboard stats for rebuild after a successful request that
/// posts to the books or otherwise affects the dashboard.
/// </summary>
public sealed class DashboardStatsRefreshBehavior<TRequest, TResponse>
    : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    private readonly IDashboardStatsRefreshService _refresh;

    public DashboardStatsRefreshBehavior(IDashboardStatsRefreshService refresh)
        => _refresh = refresh;

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        // Marking happens only after the handler returns. An exception skips it.
        var response = await next();

        var postsBooks = request is IAffectsDashboardStats || request is IPostsToBooks;
        if (postsBooks &&
            response is Result { IsSuccess: true })
        {
            await _refresh.MarkStaleForCurrentCompanyAsync(cancellationToken);
        }

        return response;
    }
}
