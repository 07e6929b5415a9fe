/*
 * Models a stock transfer between two warehouses of a company, as a header with its product lines.
 * The header starts as Requested, moves to InTransit through MarkIssued, then to Received or
 * PartiallyReceived through MarkReceived, or to Cancelled, recording who acted and on which day.
 * Approval is tracked separately by its date and is cleared whenever Change edits the request.
 * Each line counts requested, issued, received and short quantities, and its InTransit figure is
 * worked out from them rather than stored.
 */
using Lornelor.Domain.Entities;

namespace Lornelor.Domain.Entities;

/// <summary>
/// Material Transfer Request — what one branch asks another for, before anything moves. The
/// record keeps quantity <b>requested</b> apart from quantity <b>issued</b> (sent) and
/// <b>received</b>, because the three diverge constantly (a short count, a part-dispatch, a
/// send-back) and every screen needs to show the gap.
/// The difference in transit (issued − received − short) is derivable, so it isn't stored.
/// </summary>
public sealed class TransferOrder : BaseEntity
{
    private readonly List<TransferOrderLine> _lines = [];
    public string OrderNumber { get; private set; } = string.Empty;
    private TransferOrder() { }
    public TransferOrder(Guid companyId, string orderNumber, Guid fromWarehouseId, Guid toWarehouseId, DateTime orderDate, string? notes, string? requestedBy, string deviceId, string createdBy)
    {
        CompanyId = companyId; OrderNumber = orderNumber; FromWarehouseId = fromWarehouseId; ToWarehouseId = toWarehouseId;
        OrderDate = orderDate.Date; Notes = Clean(notes, 1000); RequestedBy = Clean(requestedBy, 200);
        Status = TransferOrderStatus.Requested; DeviceId = deviceId; CreatedBy = createdBy; ModifiedBy = createdBy;
    }
    public Guid CompanyId { get; private set; }
    public Guid FromWarehouseId { get; private set; }
    public Guid ToWarehouseId { get; private set; }
    public DateTime OrderDate { get; private set; }
    public DateTime? IssuedDate { get; private set; }
    public DateTime? ReceivedDate { get; private set; }
    public TransferOrderStatus Status { get; private set; }
    public string? Notes { get; private set; }
    public string? RequestedBy { get; private set; }
    public string? IssuedBy { get; private set; }
    public string? ReceivedBy { get; private set; }
    public string? CancelReason { get; private set; }
    public string? Purpose { get; private set; }
    public DateTime? ExpectedDate { get; private set; }

    // Transport — so a cancelled or short transfer can be chased against a vehicle.
    public string? VehicleNo { get; private set; }
    public string? DriverName { get; private set; }
    public string? DriverPhone { get; private set; }
    public string? Transporter { get; private set; }
    public string? ChallanNo { get; private set; }
    public string? ApprovedBy { get; private set; }
    public DateTime? ApprovedDate { get; private set; }
    /// <summary>Approve has run since the request was last changed.</summary>
    public bool IsApproved => ApprovedDate.HasValue;
    public IReadOnlyCollection<TransferOrderLine> Lines => _lines.AsReadOnly();
    public void AddLine(TransferOrderLine line) => _lines.Add(line);
    public void Change(Guid fromWarehouseId, Guid toWarehouseId, DateTime orderDate, string? notes, string modifiedBy)
    { FromWarehouseId = fromWarehouseId; ToWarehouseId = toWarehouseId; OrderDate = orderDate.Date; Notes = Clean(notes, 1000); ApprovedBy = null; ApprovedDate = null; Touch(modifiedBy); }

    /// <summary>
    /// ExpectedDate keeps only its day part; Purpose is capped at 200 characters.
    /// </summary>
    public void SetPlan(string? purpose, DateTime? expectedDate, string modifiedBy) { Purpose = Clean(purpose, 200); ExpectedDate = expectedDate?.Date; Touch(modifiedBy); }
    public void SetTransport(string? vehicleNo, string? driverName, string? driverPhone, string? transporter, string? challanNo, string modifiedBy)
    { VehicleNo = Clean(vehicleNo, 50); DriverName = Clean(driverName, 100); DriverPhone = Clean(driverPhone, 30); Transporter = Clean(transporter, 150); ChallanNo = Clean(challanNo, 60); Touch(modifiedBy); }
    /// <summary>
    /// Only the day part of the date is stored, and a later call overwrites the earlier approver.
    /// </summary>
    public void Approve(DateTime date, string by, string modifiedBy) { ApprovedDate = date.Date; ApprovedBy = Clean(by, 200); Touch(modifiedBy); }

    public void MarkIssued(DateTime date, string by, string modifiedBy)
    { IssuedDate = date.Date; IssuedBy = Clean(by, 200); Status = TransferOrderStatus.InTransit; Touch(modifiedBy); }

    /// <summary>
    /// The status comes from the caller's all flag; the lines' quantities are not examined here.
    /// </summary>
    public void MarkReceived(DateTime date, string by, bool all, string modifiedBy)
    { ReceivedDate = date.Date; ReceivedBy = Clean(by, 200); Status = all ? TransferOrderStatus.Received : TransferOrderStatus.PartiallyReceived; Touch(modifiedBy); }

    public void MarkCancelled(string? reason, string modifiedBy) { Status = TransferOrderStatus.Cancelled; CancelReason = Clean(reason, 500); Touch(modifiedBy); }

    private void Touch(string modifiedBy) { ModifiedBy = modifiedBy; ModifiedOn = DateTime.UtcNow; }
    /// <summary>
    /// Trims, returns null for null or blank text, and cuts to at most max characters: "  ABCDEF "
    /// with max 3 gives "ABC".
    /// </summary>
    private static string? Clean(string? text, int max) => string.IsNullOrWhiteSpace(text) ? null : text.Trim()[..Math.Min(text.Trim().Length, max)];
}

/// <summary>
/// One product line of a transfer order, linked by TransferOrderId. Issue sets the issued quantity
/// and unit cost outright, Receive and WriteOffShort add to their running totals, and SendBack and
/// SendBackRest lower the issued quantity.
/// </summary>
public sealed class TransferOrderLine : BaseEntity
{
    private TransferOrderLine() { }
    public TransferOrderLine(Guid transferOrderId, int lineNumber, Guid productId, decimal quantityRequested, string deviceId, string createdBy)
    {
        TransferOrderId = transferOrderId; LineNumber = lineNumber; ProductId = productId; QuantityRequested = quantityRequested;
        DeviceId = deviceId; CreatedBy = createdBy; ModifiedBy = createdBy;
    }
    public Guid TransferOrderId { get; private set; }
    public int LineNumber { get; private set; }
    public Guid ProductId { get; private set; }
    public decimal QuantityRequested { get; private set; }
    public decimal QuantityIssued { get; private set; }
    public decimal QuantityReceived { get; private set; }
    public decimal UnitCost { get; private set; }
    public decimal QuantityShort { get; private set; }
    public string? ShortReason { get; private set; }
    public decimal UnitFactor { get; private set; } = 1;
    public string? UnitName { get; private set; }
    public string? BatchNo { get; private set; }
    public string? Serials { get; private set; }

    public string? Note { get; private set; }
    /// <summary>Dispatched but not yet accounted for in a received line or a short count.</summary>
    public decimal InTransit => QuantityIssued - QuantityReceived - QuantityShort;
    public void SetDetails(string? unitName, decimal unitFactor, string? batchNo, string? serials, string? note)
    {
        // The unit name is kept only with a positive factor other than 1, and UnitFactor falls
        // back to 1 whenever the name is dropped: "Box" with 12 stays Box × 12, while "Box" with 1
        // or 0 becomes no name and factor 1. Batch, serials and note are trimmed and capped at 60,
        // 4000 and 200 characters.
        UnitName = string.IsNullOrWhiteSpace(unitName) || unitFactor <= 0 || unitFactor == 1 ? null : unitName.Trim()[..Math.Min(unitName.Trim().Length, 40)];
        UnitFactor = UnitName == null ? 1 : unitFactor;
        BatchNo = string.IsNullOrWhiteSpace(batchNo) ? null : batchNo.Trim()[..Math.Min(batchNo.Trim().Length, 60)];
        Serials = string.IsNullOrWhiteSpace(serials) ? null : serials.Trim()[..Math.Min(serials.Trim().Length, 4000)];
        Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim()[..Math.Min(note.Trim().Length, 200)];
    }
    public void WriteOffShort(decimal quantity, string? reason)
    {
        QuantityShort += quantity;

        // A blank reason leaves any earlier ShortReason in place while the quantity still
        // accumulates.
        if (!string.IsNullOrWhiteSpace(reason)) ShortReason = reason.Trim()[..Math.Min(reason.Trim().Length, 200)];
    }
    public void SendBack(decimal quantity) => QuantityIssued -= quantity;
    /// <summary>
    /// Replaces, rather than adds to, any earlier issued quantity and unit cost.
    /// </summary>
    public void Issue(decimal quantity, decimal unitCost) { QuantityIssued = quantity; UnitCost = unitCost; }
    public void Receive(decimal quantity) => QuantityReceived += quantity;
    /// <summary>
    /// Sets issued to exactly what is received plus written off, so InTransit becomes zero: issued
    /// 10, received 7 and short 1 become issued 8.
    /// </summary>
    public void SendBackRest() => QuantityIssued = QuantityReceived + QuantityShort;
}
