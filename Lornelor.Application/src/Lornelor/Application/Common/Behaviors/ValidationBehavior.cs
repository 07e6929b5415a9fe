/*
 * Runs every validator registered for the request against one shared context before the handler,
 * gathering all their failures. Any failure stops the request with one exception carrying the
 * whole list; with no validators or no failures the request goes on to the handler.
 */
using FluentValidation;
using MediatR;

using Lornelor.Application.Common.Exceptions;

namespace Lornelor.Application.Common.Behaviors;

public sealed class ValidationBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    private readonly IEnumerable<IValidator<TRequest>> _validators;

    public ValidationBehavior(IEnumerable<IValidator<TRequest>> validators)
    {
        _validators = validators;
    }

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        if (!_validators.Any())
            return await next();

        var context = new ValidationContext<TRequest>(request);
        // The validators run together through Task.WhenAll, so one failing does not stop the rest,
        // and the caller sees every error at once.
        var failures = (await Task.WhenAll(_validators.Select(v => v.ValidateAsync(context, cancellationToken))))
            .SelectMany(r => r.Errors)
            .Where(f => f != null)
            .ToList();

        if (failures.Count != 0)
            throw new Exceptions.ValidationException(failures);

        return await next();
    }
}
