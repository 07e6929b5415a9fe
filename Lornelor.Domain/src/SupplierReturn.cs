/*
 * Records goods sent back to a supplier from a warehouse, created already in the Confirmed status
 * and later able to be cancelled. TotalAmount is set in one of two ways: AddLine re-sums the line
 * totals, while SetSource, used when returning against a purchase invoice, sets it to goods value
 * plus tax. Round-off is then layered on that total, and advance tax is stored beside it.
 */
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

public sealed class SupplierReturn : BaseEntity
{
    private readonly List<SupplierReturnLine> _lines = [];
    public string DocumentNumber { get; private set; } = string.Empty;
    private SupplierReturn() { }
    public SupplierReturn(Guid companyId, string documentNumber, Guid supplierId, Guid warehouseId, DateTime returnDate, string deviceId, string createdBy)
    {
        CompanyId = companyId; DocumentNumber = documentNumber; SupplierId = supplierId; WarehouseId = warehouseId;
        ReturnDate = returnDate.Date; Status = DocumentStatus.Confirmed; DeviceId = deviceId; CreatedBy = createdBy; ModifiedBy = createdBy;
    }
    public Guid CompanyId { get; private set; }
    public Guid SupplierId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public DateTime ReturnDate { get; private set; }
    public DocumentStatus Status { get; private set; }
    public decimal TotalAmount { get; private set; }
    public Guid? JournalEntryId { get; private set; }
    public Guid? PurchaseInvoiceId { get; private set; }
    public decimal TaxAmount { get; private set; }

    /// <summary>Effective advance tax (s236H/G) stored beside the tax total — never negative,
    /// rounded to two decimals.</summary>
    public decimal AdvanceTaxAmount { get; private set; }
    /// <summary>
    /// Negative input is stored as zero: -5 becomes 0, and 12.345 becomes 12.34 under the default
    /// banker's rounding of decimal values.
    /// </summary>
    public void SetAdvanceTax(decimal amount) => AdvanceTaxAmount = Math.Max(0, Math.Round(amount, 2));
    public decimal RoundOffAmount { get; private set; }
    /// <summary>
    /// Replaces any earlier round-off instead of adding to it. Because AddLine and SetSource
    /// overwrite TotalAmount, a round-off applied before them is no longer included in the total
    /// though RoundOffAmount still holds it, so it has to come after them.
    /// </summary>
    public void SetRoundOff(decimal amount) { TotalAmount += Math.Round(amount, 2) - RoundOffAmount; RoundOffAmount = Math.Round(amount, 2); }
    public string? Reason { get; private set; }
    public void SetSource(Guid documentId, decimal goodsValue, decimal taxAmount, string? reason, string modifiedBy) { PurchaseInvoiceId = documentId; TaxAmount = taxAmount; TotalAmount = goodsValue + taxAmount; Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(); ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; }
    public IReadOnlyCollection<SupplierReturnLine> Lines => _lines.AsReadOnly();
    public void AddLine(SupplierReturnLine line) { _lines.Add(line); TotalAmount = _lines.Sum(l => l.LineTotal); }
    public void Cancel(string modifiedBy) { Status = DocumentStatus.Cancelled; ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; }
    public void SetJournalEntry(Guid journalEntryId, string modifiedBy) { JournalEntryId = journalEntryId; ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; }
}
