using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Distribution;

/// <summary>
/// What the app needs to show a shop: name, place, phone, which route it is on.
/// </summary>
public sealed record DistributionShopDto(
    Guid Id, string Code, string Name,
    string? City, string? Address, string? Phone,
    Guid? RouteId, string ShopType,
    int CreditDays, decimal Balance,
    bool IsActive);

/// <summary>
/// RouteId defaults to null and OffRouteOnly to false, so a bare query sets neither filter.
/// </summary>
public sealed record GetDistributionShopsQuery(Guid? RouteId = null, bool OffRouteOnly = false)
    : IRequest<Result<IReadOnlyList<DistributionShopDto>>>;
