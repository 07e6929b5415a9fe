using System;

namespace Lornelor.Domain.Entities;

/// <summary>
/// An amount on, or off, a person's gratuity balance; one row of the gratuity
/// ledger — the same shape as the leave ledger: a balance is never stored,
/// it is what the ledger says.
/// </summary>
public sealed class GratuityEntry : BaseEntity
{
    private GratuityEntry() { }

    public GratuityEntry(
        Guid companyId, Guid employeeId, string employeeName,
        GratuityEntryKind kind, DateTime date, decimal amount, string? description,
        string deviceId, string createdBy)
    {
        CompanyId = companyId;
        EmployeeId = employeeId;
        EmployeeName = (employeeName ?? string.Empty).Trim();
        Kind = kind;
        // Only the day of the date is kept.
        Date = date.Date;
        // Amount is accepted as given, whatever its sign and including zero, unlike the leave
        // ledger's check on days.
        Amount = amount;
        Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public Guid EmployeeId { get; private set; }
    public string EmployeeName { get; private set; } = string.Empty;

    public GratuityEntryKind Kind { get; private set; }
    public DateTime Date { get; private set; }

    /// <summary>
    /// The amount of the entry, as given.
    /// </summary>
    public decimal Amount { get; private set; }
    public string? Description { get; private set; }

    /// <summary>
    /// The payroll run that raised this entry, where one did.
    /// </summary>
    public Guid? PayrollRunId { get; private set; }

    /// <summary>
    /// The final settlement that paid this entry off, where one did.
    /// </summary>
    public Guid? FinalSettlementId { get; private set; }

    /// <summary>
    /// The journal entry that booked <see cref="Amount"/>, where there is one.
    /// </summary>
    public Guid? JournalEntryId { get; private set; }

    /// <summary>
    /// All three links are overwritten together, so passing null for one clears a link set earlier.
    /// </summary>
    public void Link(Guid? payrollRunId, Guid? finalSettlementId, Guid? journalEntryId, string modifiedBy)
    {
        PayrollRunId = payrollRunId;
        FinalSettlementId = finalSettlementId;
        JournalEntryId = journalEntryId;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}
