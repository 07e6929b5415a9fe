/*
 * Carries a transfer order Id, optional date and quantities as a MediatR request answered with a
 * Result of TransferOrderDto.
 */
using Lornelor.Application.Common;
using MediatR;

namespace Lornelor.Application.Features.Inventory;

public record ReceiveTransferOrderCommand(Guid Id, DateTime? Date = null, IReadOnlyList<TransferOrderQuantity>? Quantities = null) : IRequest<Result<TransferOrderDto>>, IPostsToBooks, IAllOrNothing
{
    /// <summary>
    /// Mirrors Date, so PostingDate is null whenever no date was passed.
    /// </summary>
    public DateTime? PostingDate => Date;
}
