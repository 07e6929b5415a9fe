using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Tax;

public sealed partial class GetSalesTaxReturnQueryHandler
    : IRequestHandler<GetSalesTaxReturnQuery, Result<SalesTaxReturnDto>>
{
}
