/*
 * Records money paid to a supplier on a date, with an optional reference and the journal entry
 * that posts it. The constructor stores its arguments as given, keeping only the day part of the
 * date; LinkInvoice attaches the payment to a purchase invoice when it is made from one.
 */
using Lornelor.Domain.Entities;

namespace Lornelor.Domain.Entities;

public sealed class SupplierPayment : BaseEntity
{
    public string DocumentNumber { get; private set; } = string.Empty;
    private SupplierPayment() { }
    public SupplierPayment(Guid companyId, string documentNumber, Guid supplierId, decimal amount, DateTime paymentDate, string? reference, string deviceId, string createdBy)
    {
        CompanyId = companyId; DocumentNumber = documentNumber; SupplierId = supplierId; Amount = amount; PaymentDate = paymentDate.Date; Reference = reference; DeviceId = deviceId; CreatedBy = createdBy; ModifiedBy = createdBy;
    }
    public Guid CompanyId { get; private set; }
    public Guid SupplierId { get; private set; }
    /// <summary>Set when paid from a specific supplier Purchase Invoice; null on the ordinary
    /// payment screen, which records money against the supplier with no invoice attached.</summary>
    public Guid? PurchaseInvoiceId { get; private set; }
    public decimal Amount { get; private set; }
    public DateTime PaymentDate { get; private set; }
    public string? Reference { get; private set; }
    /// <summary>
    /// Stays null until SetJournalEntry is called.
    /// </summary>
    public Guid? JournalEntryId { get; private set; }
    /// <summary>
    /// Unlike SetJournalEntry, this leaves ModifiedOn and ModifiedBy unchanged.
    /// </summary>
    public void LinkInvoice(Guid invoiceId) => PurchaseInvoiceId = invoiceId;
    public void SetJournalEntry(Guid journalEntryId, string modifiedBy)
    { JournalEntryId = journalEntryId; ModifiedOn = DateTime.UtcNow; ModifiedBy = modifiedBy; }
}
