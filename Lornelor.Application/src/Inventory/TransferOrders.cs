/*
 * Carries a transfer order with its lines to callers and takes line input for create or update.
 * Totals on the order are recomputed from Lines on every read, so they always match the list.
 * Optional details are init-only, while IsOverdue and DaysInTransit can be set after construction.
 */
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Inventory;

/// <summary>A stock transfer order with its control view.</summary>
public sealed record TransferOrderDto(
    Guid Id,
    string OrderNumber,
    Guid FromWarehouseId,
    string FromWarehouse,
    Guid ToWarehouseId,
    string ToWarehouse,
    DateTime OrderDate,
    DateTime? IssuedDate,
    DateTime? ReceivedDate,
    TransferOrderStatus Status,
    string? Notes,
    string? RequestedBy,
    string? IssuedBy,
    string? ReceivedBy,
    string? CancelReason,
    IReadOnlyList<TransferOrderLineDto> Lines)
{
    // UI aliases
    public string Number => OrderNumber;
    /// <summary>
    /// NeedsApproval takes precedence over Status, so an order awaiting approval shows that text
    /// whatever its status.
    /// </summary>
    public string StatusText => NeedsApproval ? "Awaiting approval" : TransferOrders.StatusText(Status);
    /// <summary>
    /// Rounds once after summing, not per line; lines worth 1.004 and 1.004 give 2.008, shown as
    /// 2.01.
    /// </summary>
    public decimal Value => Math.Round(Lines.Sum(l => l.Value), 2);
    public decimal InTransitValue => Math.Round(Lines.Sum(l => l.InTransit * l.UnitCost), 2);
    /// <summary>
    /// Quantity totals are left unrounded.
    /// </summary>
    public decimal TotalRequested => Lines.Sum(l => l.Requested);
    public decimal TotalInTransit => Lines.Sum(l => l.InTransit);
    public decimal TotalShort => Lines.Sum(l => l.Short);
    /// <summary>
    /// Counts lines, not units.
    /// </summary>
    public int ItemCount => Lines.Count;

    // Optional details (default so old callers compile)
    public string? Purpose { get; init; }
    public DateTime? ExpectedDate { get; init; }
    public string? VehicleNo { get; init; }
    public string? DriverName { get; init; }
    public string? DriverPhone { get; init; }
    public string? Transporter { get; init; }
    public string? ChallanNo { get; init; }
    public string? ApprovedBy { get; init; }
    public DateTime? ApprovedDate { get; init; }
    public bool NeedsApproval { get; init; }
    /// <summary>
    /// Settable, unlike the other details, so it can be filled in after the record is built.
    /// </summary>
    public bool IsOverdue { get; set; }
    public int? DaysInTransit { get; set; }
}

/// <summary>A line on a transfer order (create/update input).</summary>
public sealed record TransferOrderLineInput(Guid ProductId, decimal Quantity)
{
    public string? UnitName { get; init; }
    public string? BatchNo { get; init; }
    public string? Serials { get; init; }
    public string? Note { get; init; }
}
