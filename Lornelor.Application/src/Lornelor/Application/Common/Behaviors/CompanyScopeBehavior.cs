using MediatR;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Common.Behaviors;

/// <summary>
/// Holds the session's company in place for the whole of a command, so the mutation gate and
/// every stamp applied to a company's documents read one source rather than each handler
/// copying it. The previous value is put back when the command finishes, so commands nested
/// inside one do not clear the outer command's scope.
/// </summary>
public sealed class CompanyScopeBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    private readonly ICurrentUserService _currentUser;

    public CompanyScopeBehavior(ICurrentUserService currentUser) => _currentUser = currentUser;

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        // The three scopes are disposed in reverse order only after next completes. That restores
        // the values from before, so an outer command's scope survives a nested one.
        using var _ = CurrentCompanyAccessor.Push(_currentUser.CompanyId, _currentUser.ClientId);
        // The operator's role limits, held for the same scope.
        using var _roles = RoleLimitsAccessor.Push(_currentUser.Limits);
        // The business's plan, held for the same scope.
        using var __plan = ShopPlanAccessor.Push(_currentUser.Plan);
        return await next();
    }
}
