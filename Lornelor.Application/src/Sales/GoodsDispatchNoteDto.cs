using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Sales;

/// <summary>
/// Read-only listing shape; CanCancel is derived from Status, not stored.
/// </summary>
public sealed record GoodsDispatchNoteDto(
    Guid Id,
    string DocumentNumber,
    string CustomerName,
    decimal TotalAmount,
    DateTime DispatchedDate,
    DocumentStatus Status,
    string StatusText)
{
    /// <summary>A dispatch note can be cancelled unless it is already cancelled.</summary>
    public bool CanCancel => Status != DocumentStatus.Cancelled;
}
