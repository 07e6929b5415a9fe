/*
 * Requests orders of one kind with optional search text; paging defaults to Take 500, Skip 0.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Orders;

public record GetOrdersQuery(OrderKind Kind, string? Search = null, int Take = 500, int Skip = 0)
    : IRequest<Result<IReadOnlyList<OrderDto>>>;
