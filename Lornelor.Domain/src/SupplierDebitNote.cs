/*
 * Records a debit note raised against a supplier: a positive total split into subtotal and tax, an
 * optional reason, item lines, an optional link to the purchase invoice it came from, and the
 * journal entry that posted it. The constructor validates the number and amount and derives the
 * split; SetRoundOff later adjusts the total, and SetJournalEntry records the posting.
 */
using Lornelor.Domain.Entities;

namespace Lornelor.Domain.Entities;

public sealed class SupplierDebitNote : BaseEntity
{
    private readonly List<SupplierDebitNoteLine> _lines = [];
    public string DocumentNumber { get; private set; } = string.Empty;
    private SupplierDebitNote() { }
    /// <summary>
    /// When subTotal is not positive it is derived as amount minus taxAmount: amount 118, tax 18
    /// and subTotal 0 give SubTotal 100. Only the day part of debitDate is kept.
    /// </summary>
    public SupplierDebitNote(Guid companyId, string documentNumber, Guid supplierId, decimal amount, DateTime debitDate, string? reason, string deviceId, string createdBy, decimal subTotal = 0, decimal taxAmount = 0)
    {
        if (string.IsNullOrWhiteSpace(documentNumber)) throw new ArgumentException("Document number is required.", nameof(documentNumber));
        if (amount <= 0) throw new ArgumentException("Debit amount must be greater than zero.", nameof(amount));
        CompanyId = companyId; DocumentNumber = documentNumber.Trim(); SupplierId = supplierId; Amount = amount; SubTotal = subTotal > 0 ? subTotal : amount - taxAmount; TaxAmount = taxAmount; DebitDate = debitDate.Date;
        Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(); DeviceId = deviceId; CreatedBy = createdBy; ModifiedBy = createdBy;
    }
    public Guid CompanyId { get; private set; }
    public Guid SupplierId { get; private set; }
    public decimal Amount { get; private set; }
    public decimal SubTotal { get; private set; }
    public decimal TaxAmount { get; private set; }
    public DateTime DebitDate { get; private set; }
    public decimal RoundOffAmount { get; private set; }
    /// <summary>
    /// The round-off is rounded to two decimals and replaces any earlier one rather than adding to
    /// it: Amount 100 with SetRoundOff(0.4) becomes 100.40, and a later SetRoundOff(-0.2) gives
    /// 100.40 + (-0.20 - 0.40) = 99.80.
    /// </summary>
    public void SetRoundOff(decimal amount) { Amount += Math.Round(amount, 2) - RoundOffAmount; RoundOffAmount = Math.Round(amount, 2); }
    public string? Reason { get; private set; }
    public Guid? JournalEntryId { get; private set; }
    public IReadOnlyCollection<SupplierDebitNoteLine> Lines => _lines.AsReadOnly();
    public Guid? PurchaseInvoiceId { get; private set; }
    public string? Memo { get; private set; }
    /// <summary>
    /// Lines are appended as given; Amount, SubTotal and TaxAmount are not recalculated from them.
    /// </summary>
    public void AddLine(SupplierDebitNoteLine line) => _lines.Add(line);
    public void SetSource(Guid? purchaseInvoiceId, string? memo, string modifiedBy) { PurchaseInvoiceId = purchaseInvoiceId; Memo = string.IsNullOrWhiteSpace(memo) ? null : memo.Trim(); ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; }
    public void SetJournalEntry(Guid journalEntryId, string modifiedBy) { JournalEntryId = journalEntryId; ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; }
    /// <summary>A debit note is edited by deleting and re-entering it —
    /// this frees the old number for the new record to take.</summary>
    public void RenumberAsEdited(string number, string modifiedBy) { DocumentNumber = number; ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; }
}
