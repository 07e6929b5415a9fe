/*
 * Records an employee's final settlement as a header that cannot be edited. The constructor
 * normalises the inputs once; after that, the only change is linking the journal entry it was
 * posted with through SetJournalEntry.
 */
using Lornelor.Domain.Exceptions;

namespace Lornelor.Domain.Entities;

public sealed class FinalSettlement : BaseEntity
{
    public string DocumentNumber { get; private set; } = string.Empty;
    public string EmployeeName { get; private set; } = string.Empty;
    public string LinesJson { get; private set; } = "[]";

    private FinalSettlement() { }

    public FinalSettlement(
        Guid companyId, string documentNumber, Guid employeeId, string employeeName,
        DateTime leavingDate, DateTime paymentDate, string reason, string linesJson,
        decimal netPay, Guid? paidFromAccountId, string notes,
        string deviceId, string createdBy)
    {
        // Only the document number is validated. A blank or whitespace number throws before any
        // field is set, while a null employee name is stored as an empty string.
        if (string.IsNullOrWhiteSpace(documentNumber))
            throw new ArgumentException("Document number is required.", nameof(documentNumber));

        CompanyId = companyId;
        DocumentNumber = documentNumber.Trim();
        EmployeeId = employeeId;
        EmployeeName = (employeeName ?? string.Empty).Trim();
        // .Date keeps the calendar day and drops the time, so 14:30 on a given day is stored as
        // midnight of that day. The payment date is treated the same way.
        LeavingDate = leavingDate.Date;
        PaymentDate = paymentDate.Date;
        Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        // The lines JSON is stored exactly as passed, without parsing it or checking it against
        // NetPay.
        LinesJson = linesJson;
        NetPay = netPay;
        PaidFromAccountId = paidFromAccountId;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public Guid EmployeeId { get; private set; }
    public DateTime LeavingDate { get; private set; }
    public DateTime PaymentDate { get; private set; }
    public string? Reason { get; private set; }
    public decimal NetPay { get; private set; }
    public Guid? PaidFromAccountId { get; private set; }
    public string? Notes { get; private set; }
    public Guid? JournalEntryId { get; private set; }

    /// <summary>
    /// Overwrites any earlier journal link without a check and stamps the inherited modified-on and
    /// modified-by fields.
    /// </summary>
    public void SetJournalEntry(Guid journalEntryId, string modifiedBy)
    {
        JournalEntryId = journalEntryId;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}
