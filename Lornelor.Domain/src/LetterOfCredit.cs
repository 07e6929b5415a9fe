/*
 * Holds a letter of credit in its own currency, with the bank's agreed rate, a JSON event history
 * and a status. The constructor fixes the company, device and creator, opens the LC and then
 * passes every editable field to Update. A new LC and an edited one therefore go through the same
 * trimming and defaulting. Events and status are each replaced wholesale by their own setter,
 * which also stamps the inherited modified-on and modified-by fields.
 */
using Lornelor.Domain.Exceptions;

namespace Lornelor.Domain.Entities;

/// <summary>
/// Letter of credit. Tracked in the LC's own currency, together with the
/// rate agreed with the bank.
/// </summary>
public sealed class LetterOfCredit : BaseEntity
{
    public string Number { get; private set; } = string.Empty;
    public string SupplierName { get; private set; } = string.Empty;
    public string Currency { get; private set; } = "USD";
    public string EventsJson { get; private set; } = "[]";

    private LetterOfCredit() { }

    public LetterOfCredit(
        Guid companyId, string number, Guid supplierId, string supplierName,
        Guid bankAccountId, string currency, decimal foreignAmount, decimal rate,
        DateTime openedOn, DateTime? expiresOn, string? notes,
        string deviceId, string createdBy)
    {
        CompanyId = companyId;
        DeviceId = deviceId;
        CreatedBy = createdBy;
        // Status is set only here and in SetStatus. Update never touches it, so editing an LC
        // keeps whatever status it has reached.
        Status = LcStatus.Open;
        Update(number, supplierId, supplierName, bankAccountId, currency,
               foreignAmount, rate, openedOn, expiresOn, notes, createdBy);
    }

    public Guid CompanyId { get; private set; }
    public Guid SupplierId { get; private set; }
    public Guid BankAccountId { get; private set; }
    public decimal ForeignAmount { get; private set; }
    public decimal Rate { get; private set; }
    public DateTime OpenedOn { get; private set; }
    public DateTime? ExpiresOn { get; private set; }
    public string? Notes { get; private set; }
    public LcStatus Status { get; private set; }

    public void Update(
        string number, Guid supplierId, string supplierName, Guid bankAccountId,
        string currency, decimal foreignAmount, decimal rate,
        DateTime openedOn, DateTime? expiresOn, string? notes, string modifiedBy)
    {
        // Number and supplier name are trimmed but not checked, so a null value throws
        // NullReferenceException here.
        Number = number.Trim();
        SupplierId = supplierId;
        SupplierName = supplierName.Trim();
        BankAccountId = bankAccountId;
        // A blank currency falls back to USD; otherwise it is trimmed and upper-cased, so " eur "
        // is stored as "EUR".
        Currency = string.IsNullOrWhiteSpace(currency) ? "USD" : currency.Trim().ToUpperInvariant();
        ForeignAmount = foreignAmount;
        Rate = rate;
        OpenedOn = openedOn.Date;
        // A missing expiry stays null; a given expiry keeps only its date part.
        ExpiresOn = expiresOn?.Date;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetEvents(string eventsJson, string modifiedBy)
    {
        // The JSON replaces the previous history as a whole; nothing is appended or parsed here.
        EventsJson = eventsJson;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void SetStatus(LcStatus status, string modifiedBy)
    {
        Status = status;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}
