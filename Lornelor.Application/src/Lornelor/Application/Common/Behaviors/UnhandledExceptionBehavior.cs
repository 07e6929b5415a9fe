using Lornelor.Domain.Exceptions;
using MediatR;
using Microsoft.Extensions.Logging;
using Lornelor.Application.Common.Exceptions;

namespace Lornelor.Application.Common.Behaviors;

/// <summary>
/// Logs unexpected exceptions with the request name before re-throwing.
/// Known domain and validation exceptions are passed through
/// as-is so existing middleware mapping is unaffected.
/// </summary>
public sealed class UnhandledExceptionBehavior<TRequest, TResponse>
    : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    private readonly ILogger<UnhandledExceptionBehavior<TRequest, TResponse>> _logger;

    public UnhandledExceptionBehavior(ILogger<UnhandledExceptionBehavior<TRequest, TResponse>> logger)
    {
        _logger = logger;
    }

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        // The expected kinds are rethrown without logging. Each specific catch has to stay above
        // the general one.
        try
        {
            return await next();
        }
        catch (DomainException)
        {
            throw; // expected business exception — no need to log as critical
        }
        catch (ValidationException)
        {
            throw; // expected validation exception
        }
        catch (ConfirmationRequiredException)
        {
            throw; // control exception — the client prompts the operator
        }
        catch (OperationCanceledException)
        {
            // Also catches TaskCanceledException, which derives from it.
            throw; // client disconnected — not a server fault
        }
        catch (Exception ex)
        {
            // Logged as critical, then rethrown unchanged for the outer handling.
            _logger.LogCritical(
                ex,
                "Unhandled exception for request {RequestName}",
                typeof(TRequest).Name);

            throw;
        }
    }
}
