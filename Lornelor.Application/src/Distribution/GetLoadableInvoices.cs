/*
 * Declares a MediatR query that takes a date range with optional route and salesman filters and
 * answers with a Result wrapping a read-only list of invoice rows.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Distribution;

public sealed record LoadableInvoiceDto(Guid Id, string Number, DateTime Date,
    Guid? CustomerId, string? CustomerName, Guid? RouteId, string? Route,
    Guid? SalesmanId, string? Salesman, decimal Amount);

public sealed record GetLoadableInvoicesQuery(DateTime From, DateTime To,
    Guid? RouteId = null, Guid? SalesmanId = null)
    : IRequest<Result<IReadOnlyList<LoadableInvoiceDto>>>;
