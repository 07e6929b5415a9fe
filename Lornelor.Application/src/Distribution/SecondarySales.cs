/*
 * Declares the data shapes for a secondary-sales report: a MediatR query with a date range and
 * optional filters, its per-shop, per-item result row, and an internal sold-line record.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Distribution;

public sealed record SecondarySaleRowDto(
    string ShopCode, string ShopName, string Ntn, string City, string Route, string ShopType,
    string ItemCode, string ItemName, decimal Quantity, decimal Value, decimal SchemeAndDiscount);

/// <summary>
/// PrincipalId and BrandId default to null, so a caller can leave out either filter.
/// </summary>
public sealed record GetSecondarySalesQuery(
        DateTime From, DateTime To,
        Guid? PrincipalId = null, Guid? BrandId = null)
    : IRequest<Result<IReadOnlyList<SecondarySaleRowDto>>>;

internal sealed record SoldLine(Guid? CustomerId, string CustomerName,
    string ProductCode, string ProductName, decimal Quantity, decimal LineTotal, decimal Off);
