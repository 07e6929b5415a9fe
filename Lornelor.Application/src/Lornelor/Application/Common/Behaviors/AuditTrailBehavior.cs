using MediatR;
using Microsoft.Extensions.Logging;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Common.Behaviors;

/// <summary>
/// Leaves one line in the activity register for every write that succeeds, named, classified,
/// described and serialised by <see cref="AuditTrailRules"/>. A failed or thrown request leaves
/// nothing, and a register that can't be written never fails the save.
/// </summary>
public sealed class AuditTrailBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    private readonly IAuditService _audit;
    private readonly ILogger<AuditTrailBehavior<TRequest, TResponse>> _logger;

    public AuditTrailBehavior(IAuditService audit, ILogger<AuditTrailBehavior<TRequest, TResponse>> logger)
    {
        _audit = audit;
        _logger = logger;
    }

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        var response = await next();

        var type = request.GetType();
        if (!AuditTrailRules.Records(type) || response is Result { IsFailure: true }) return response;

        // The answer's value, when it has one: an id names the row the line is about.
        var value = response is Result ? response.GetType().GetProperty(nameof(Result<object>.Value))?.GetValue(response) : null;
        try
        {
            var description = request is ILogActivity own
                ? own.Description(value?.ToString())
                : AuditTrailRules.Describe(request, value);
            await _audit.LogAsync(AuditTrailRules.Module(type), AuditTrailRules.EntityName(type), value as Guid?,
                AuditTrailRules.ActionOf(type), description, null, AuditTrailRules.Values(request), cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "The activity register line for {RequestName} was not written.", type.Name);
        }
        return response;
    }
}
