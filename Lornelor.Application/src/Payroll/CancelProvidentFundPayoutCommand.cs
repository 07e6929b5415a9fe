/*
 * Names a PF payout to cancel and the date its reversal posts on.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Payroll;

public sealed record CancelProvidentFundPayoutCommand(
    Guid PayoutId,
    DateTime Date) : IRequest<Result>, IPostsToBooks
{
    public DateTime? PostingDate => Date;
}
