/*
 * Answers a cash book request by forwarding its date range to the general ledger query for account
 * 1101001, so the cash book is exactly that account's ledger.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Accounting;

public record GetCashBookQuery(DateTime? From = null, DateTime? To = null)
    : IRequest<Result<IReadOnlyList<LedgerLineDto>>>;

public sealed class GetCashBookQueryHandler
    : IRequestHandler<GetCashBookQuery, Result<IReadOnlyList<LedgerLineDto>>>
{
    /// <summary>
    /// Dispatches the inner ledger query rather than calling its handler directly.
    /// </summary>
    private readonly IMediator _mediator;

    public GetCashBookQueryHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    public async Task<Result<IReadOnlyList<LedgerLineDto>>> Handle(GetCashBookQuery request, CancellationToken cancellationToken)
    {
        // Delegate to the general ledger query for the Cash account
        return await _mediator.Send(
            new GetGeneralLedgerQuery("1101001", request.From, request.To),
            cancellationToken);
    }
}
