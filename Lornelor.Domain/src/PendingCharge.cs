/*
 * Holds a charge owed by a customer until an invoice bills it. MarkBilled records that invoice,
 * and passing null clears the link so the charge is unbilled again.
 */
using Lornelor.Domain.Exceptions;

namespace Lornelor.Domain.Entities;

/// <summary>
/// A service performed or charge incurred before the invoice exists. Stored
/// until the customer is invoiced, then marked with the invoice that billed it.
/// </summary>
public sealed class PendingCharge : BaseEntity
{
    public string ChargeName { get; private set; } = string.Empty;

    private PendingCharge() { }

    public PendingCharge(Guid companyId, Guid customerId, DateTime chargeDate,
        string chargeName, decimal amount, string? note,
        string deviceId, string createdBy)
    {
        CompanyId = companyId;
        CustomerId = customerId;
        ChargeDate = chargeDate.Date;
        // The charge name must not be null, since Trim is called on it without a check. The amount
        // is stored without any range check.
        ChargeName = chargeName.Trim();
        Amount = amount;
        Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public Guid CustomerId { get; private set; }
    /// <summary>
    /// Only CustomerId is set by this class; neither this navigation nor BilledInvoice is assigned
    /// anywhere in it.
    /// </summary>
    public Customer Customer { get; private set; } = null!;
    public DateTime ChargeDate { get; private set; }
    public decimal Amount { get; private set; }
    public string? Note { get; private set; }
    public Guid? BilledInvoiceId { get; private set; }
    public SalesInvoice? BilledInvoice { get; private set; }

    /// <summary>
    /// Overwrites any earlier invoice link without a check and stamps the inherited audit fields.
    /// </summary>
    public void MarkBilled(Guid? invoiceId, string modifiedBy)
    {
        BilledInvoiceId = invoiceId;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}
