using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Fbr;

/// <summary>Which list FBR's HS code rules draw on, and when we fetched it.</summary>
public sealed record GetFbrHsUnitsInfoQuery : IRequest<Result<FbrHsUnitsInfo>>;

/// <summary>
/// Always succeeds with the unit list's source details; the work is synchronous, so the task
/// returns already complete.
/// </summary>
public sealed class GetFbrHsUnitsInfoQueryHandler(IFbrHsUnits units) : IRequestHandler<GetFbrHsUnitsInfoQuery, Result<FbrHsUnitsInfo>>
{
    public Task<Result<FbrHsUnitsInfo>> Handle(GetFbrHsUnitsInfoQuery request, CancellationToken cancellationToken)
        => Task.FromResult(Result.Success(units.Info));
}
