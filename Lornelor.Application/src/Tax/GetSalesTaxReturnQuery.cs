/*
 * Requests one month's sales tax return, answered with a Result.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Tax
{
    public record GetSalesTaxReturnQuery(int Year, int Month) : IRequest<Result<SalesTaxReturnDto>>;
}
