/*
 * Request carrying an optional customer and a date, answered with sales terms.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Sales;

public sealed record GetSalesTermsQuery(Guid? CustomerId, DateTime Date) : IRequest<Result<SalesTermsDto>>;
