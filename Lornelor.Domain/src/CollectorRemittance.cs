/*
 * Records one cash remittance handed in by a collector user. The constructor rejects non-positive
 * amounts, keeps only the date part and stores the payment mode and reference. JournalEntryId
 * starts null and is filled in later through SetJournalEntry, which links the posted entry.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

/// <summary>
/// A cash-collector's remittance: the money a collector hands in after a
/// collection run. Accounting is Debit Cash/Bank, Credit the collector's own
/// control account.
/// </summary>
public sealed class CollectorRemittance : BaseEntity
{
    private CollectorRemittance() { }

    public CollectorRemittance(
        Guid companyId,
        string documentNumber,
        Guid collectorUserId,
        decimal amount,
        DateTime remittanceDate,
        InvoicePaymentMode paymentMode,
        string reference,
        string deviceId,
        string createdBy)
    {
        // Zero is rejected along with negatives; for example, an amount of 0m throws
        // ArgumentOutOfRangeException.
        if (amount <= 0)
            throw new ArgumentOutOfRangeException(nameof(amount), "Remittance amount must be greater than zero.");

        CompanyId = companyId;
        DocumentNumber = documentNumber;
        CollectorUserId = collectorUserId;
        Amount = amount;
        // The time of day is dropped, so the remittance falls on its calendar date.
        RemittanceDate = remittanceDate.Date;
        PaymentMode = paymentMode;
        Reference = reference;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public string DocumentNumber { get; private set; } = string.Empty;
    public Guid CollectorUserId { get; private set; }
    public decimal Amount { get; private set; }
    public DateTime RemittanceDate { get; private set; }
    public InvoicePaymentMode PaymentMode { get; private set; }
    public string? Reference { get; private set; }
    public Guid? JournalEntryId { get; private set; }

    public void SetJournalEntry(Guid journalEntryId, string modifiedBy)
    {
        // A second call replaces any earlier link, and the audit fields are stamped each time.
        JournalEntryId = journalEntryId;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}
