/*
 * Declares a MediatR request that returns a result holding a read-only list of sales-by-customer
 * rows, with optional from and to dates.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Reporting;

public record GetSalesByCustomerQuery(DateTime? FromDate = null, DateTime? ToDate = null)
    : IRequest<Result<IReadOnlyList<SalesByCustomerRowDto>>>;
