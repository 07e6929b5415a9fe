using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Purchases;

/// <summary>Record a paper and money event on an LC.</summary>
public sealed record AddLcEventCommand(
    Guid LcId,
    LcEventKind Kind,
    DateTime Date,
    decimal Amount,
    Guid AccountId,
    string? Note,
    Guid? BillId = null) : IRequest<Result>, IPostsToBooks
{
    /// <summary>Date that money moves — the posting record's date.</summary>
    public DateTime? PostingDate => Date;
}
