using MediatR;
using Lornelor.Domain.Entities;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Inventory;

/// <summary>The sending branch issues an approved transfer order: the quantities leave the branch, and
/// the dispatch details (vehicle, driver, driver phone, transporter, challan number and expected date)
/// are recorded. The command posts to the books and runs all or nothing.</summary>
public record IssueTransferOrderCommand(Guid Id, DateTime? Date = null,
    IReadOnlyList<TransferOrderQuantity>? Quantities = null) : IRequest<Result<TransferOrderDto>>,
    IPostsToBooks, IAllOrNothing
{
    /// <summary>The transfer date, that is when the sending branch books it when it posts to the books.</summary>
    public DateTime? PostingDate => Date;

    /// <summary>
    /// Dispatch details are optional, init-only and outside the positional parameters, so callers
    /// set them with an object initializer. PostingDate mirrors Date and stays null when Date is
    /// null.
    /// </summary>
    public string? VehicleNo { get; init; }
    public string? DriverName { get; init; }
    public string? DriverPhone { get; init; }
    public string? Transporter { get; init; }
    public string? ChallanNo { get; init; }
    public DateTime? ExpectedDate { get; init; }
}
