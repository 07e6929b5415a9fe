/*
 * Holds one month's payroll as a stored snapshot: the lines JSON plus employee count and gross and
 * net totals. All of these are supplied by the caller through Update rather than computed here. A
 * run starts as Draft; MarkPosted links its journal entry and moves it to Posted, Reopen removes
 * that link and returns it to Draft, and MarkCancelled ends it. None of these methods checks the
 * current status, so the order of calls is left to callers.
 */
using Lornelor.Domain.Exceptions;
using Lornelor.Domain.Enums;

namespace Lornelor.Domain.Entities;

/// <summary>
/// A monthly payroll run. Draft until posted, which links the month's
/// payroll journal.
/// </summary>
public sealed class PayrollRun : BaseEntity
{
    public string Number { get; private set; } = string.Empty;

    /// <summary>
    /// The whole month, as a calculated snapshot stored on the run.
    /// </summary>
    public string LinesJson { get; private set; } = "[]";

    private PayrollRun() { }

    public PayrollRun(Guid companyId, string number, DateTime month,
        DateTime paymentDate, string deviceId, string createdBy)
    {
        CompanyId = companyId;
        Number = number;
        // Any day in the month is moved to the first day with no time part, so 17 March at 09:00
        // becomes 1 March at midnight.
        Month = new DateTime(month.Year, month.Month, 1);
        PaymentDate = paymentDate.Date;
        Status = PayrollRunStatus.Draft;
        LinesJson = "[]";
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public DateTime Month { get; private set; }
    public DateTime PaymentDate { get; private set; }
    public PayrollRunStatus Status { get; private set; }
    public Guid? PaidFromAccountId { get; private set; }
    public string? Notes { get; private set; }
    public int EmployeeCount { get; private set; }
    public decimal TotalGross { get; private set; }
    public decimal TotalNet { get; private set; }
    public Guid? JournalEntryId { get; private set; }
    public DateTime? PostedOn { get; private set; }

    /// <summary>
    /// The totals are stored as passed and are not recomputed from linesJson.
    /// </summary>
    public void Update(DateTime paymentDate, Guid? paidFromAccountId, string? notes, string linesJson,
        int employeeCount, decimal totalGross, decimal totalNet, string modifiedBy)
    {
        PaymentDate = paymentDate.Date;
        PaidFromAccountId = paidFromAccountId;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        LinesJson = linesJson;
        EmployeeCount = employeeCount;
        TotalGross = totalGross;
        TotalNet = totalNet;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void MarkPosted(Guid journalEntryId, string modifiedBy)
    {
        Status = PayrollRunStatus.Posted;
        JournalEntryId = journalEntryId;
        // PostedOn records the UTC moment of posting, not the payment date.
        PostedOn = DateTime.UtcNow;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void MarkCancelled(string modifiedBy)
    {
        Status = PayrollRunStatus.Cancelled;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }

    public void Reopen(string modifiedBy)
    {
        // Clears the journal link and posting time so a reopened run reads as unposted again; the
        // lines and totals are kept.
        Status = PayrollRunStatus.Draft;
        JournalEntryId = null;
        PostedOn = null;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}
