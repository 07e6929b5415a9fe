using MediatR;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Common.Behaviors;

/// <summary>
/// Runs a request marked <see cref="IAllOrNothing"/> as one unit of work: when it answers with a
/// failed <see cref="Result"/> (or throws), every row it wrote is undone, so a document is never
/// left half saved.
/// </summary>
public sealed class AllOrNothingBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    private readonly IApplicationDbContext _context;

    public AllOrNothingBehavior(IApplicationDbContext context) => _context = context;

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        if (request is not IAllOrNothing) return await next();

        return await _context.AllOrNothingAsync(() => next(),
            response => response is not Result { IsFailure: true }, cancellationToken);
    }
}
