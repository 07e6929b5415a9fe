/*
 * Wraps a request's handler in a stopwatch and logs it under the request type's name: debug on
 * entry, and on completion either debug or a slow-request warning. If the handler throws, the
 * exception is logged at error level with the elapsed time and then rethrown.
 */
using System.Diagnostics;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Lornelor.Application.Common.Behaviors;

public sealed class LoggingBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    private readonly ILogger<LoggingBehavior<TRequest, TResponse>> _logger;

    public LoggingBehavior(ILogger<LoggingBehavior<TRequest, TResponse>> logger)
    {
        _logger = logger;
    }

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        var requestName = typeof(TRequest).Name;
        _logger.LogDebug("Handling {RequestName}", requestName);
        var sw = Stopwatch.StartNew();
        try
        {
            var response = await next();
            sw.Stop();
            // The test is strictly greater than 500: a 500 ms request logs at debug, a 501 ms one
            // warns.
            if (sw.ElapsedMilliseconds > 500)
                _logger.LogWarning("Slow request detected: {RequestName} took {ElapsedMs}ms", requestName, sw.ElapsedMilliseconds);
            else
                _logger.LogDebug("Handled {RequestName} in {ElapsedMs}ms", requestName, sw.ElapsedMilliseconds);
            return response;
        }
        catch (Exception ex)
        {
            sw.Stop();
            _logger.LogError(ex, "Error handling {RequestName} after {ElapsedMs}ms", requestName, sw.ElapsedMilliseconds);
            // A bare throw keeps the original stack trace, and the failure still reaches the
            // callers outside this behaviour.
            throw;
        }
    }
}
