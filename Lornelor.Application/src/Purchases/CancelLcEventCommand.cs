/*
 * Carries a request to cancel one event on a letter of credit, with Date also serving as its
 * posting date.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Purchases;

public sealed record CancelLcEventCommand(Guid LcId, Guid EventId, DateTime Date) : IRequest<Result>, IPostsToBooks
{
    public DateTime? PostingDate => Date;
}
