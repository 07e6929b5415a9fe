/*
 * Defines the sales-by-customer-group report request, whose date bounds are both optional.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Reporting
{
    public record GetSalesByCustomerGroupQuery(DateTime? FromDate = null, DateTime? ToDate = null) : IRequest<Result<IReadOnlyList<SalesByCustomerGroupRowDto>>>;
}
