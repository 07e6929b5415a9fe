/*
 * Describes a transfer order save as a MediatR request answered by a Result wrapping a
 * TransferOrderDto.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Inventory;

public record SaveTransferOrderCommand(
    Guid? Id,
    Guid FromWarehouseId,
    Guid ToWarehouseId,
    DateTime? Date,
    IReadOnlyList<TransferOrderLineInput> Lines,
    string? Notes = null) : IRequest<Result<TransferOrderDto>>, IAllOrNothing
{
    /// <summary>
    /// These sit outside the positional constructor and are init-only, so they are set through an
    /// object initializer or a with expression.
    /// </summary>
    public string? Purpose { get; init; }
    public DateTime? ExpectedDate { get; init; }
    public string? VehicleNo { get; init; }
    public string? DriverName { get; init; }
    public string? DriverPhone { get; init; }
    public string? Transporter { get; init; }
    public string? ChallanNo { get; init; }
}
