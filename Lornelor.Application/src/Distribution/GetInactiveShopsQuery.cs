/*
 * A MediatR query taking a day count, 30 by default, and an optional route id, answered by a
 * Result wrapping a read-only list of shop rows.
 */
using Lornelor.Application.Common;
using MediatR;

namespace Lornelor.Application.Features.Distribution;

public sealed record InactiveShopDto(
    Guid Id,
    string Code,
    string Name,
    string Route,
    string? Phone,
    DateTime? LastBought,
    int? Days,
    decimal Balance);

public sealed record GetInactiveShopsQuery(int Days = 30, Guid? RouteId = null) : IRequest<Result<IReadOnlyList<InactiveShopDto>>>;
