using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Fbr;

namespace Lornelor.Application.Features.Tax;

public sealed partial class GetSalesTaxReturnQueryHandler
    : IRequestHandler<GetSalesTaxReturnQuery, Result<SalesTaxReturnDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _mediator;

    public GetSalesTaxReturnQueryHandler(IApplicationDbContext db, ISender mediator)
    {
        _db = db;
        _mediator = mediator;
    }

    /// <summary>
    /// The buyer (or supplier) type as the return files it: Unregistered for an unregistered or
    /// end-consumer party or one known only by a 13-digit CNIC, Registered otherwise.
    /// </summary>
    private static string BuyerType(string? registrationType, string? ntnCnic)
        => FbrBuyerRules.LooksUnregistered(registrationType, ntnCnic) ? FbrBuyerRules.Unregistered : FbrBuyerRules.Registered;
}
