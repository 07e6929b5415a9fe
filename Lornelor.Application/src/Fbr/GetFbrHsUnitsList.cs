using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Fbr;

/// <summary>Every HS code FBR's rule list names, and the units it takes.</summary>
public sealed record GetFbrHsUnitsListQuery : IRequest<Result<IReadOnlyList<FbrHsUnitsRow>>>;

/// <summary>
/// Always succeeds with every row the unit list gives; unlike the single-code query, no token is
/// needed.
/// </summary>
public sealed class GetFbrHsUnitsListQueryHandler(IFbrHsUnits units)
    : IRequestHandler<GetFbrHsUnitsListQuery, Result<IReadOnlyList<FbrHsUnitsRow>>>
{
    public Task<Result<IReadOnlyList<FbrHsUnitsRow>>> Handle(GetFbrHsUnitsListQuery request, CancellationToken cancellationToken)
        => Task.FromResult(Result.Success(units.All()));
}
