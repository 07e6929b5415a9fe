using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Distribution;

/// <summary>Supplier claims, optionally for one supplier and/or only those still open.</summary>
public sealed record GetPrincipalClaimsQuery(Guid? SupplierId = null, bool OpenOnly = false)
    : IRequest<Result<IReadOnlyList<PrincipalClaimDto>>>;
