using System;

namespace Lornelor.Domain.Entities;

/// <summary>
/// Days on, or off, a person's leave balance; one row of the leave ledger.
/// A balance is never stored: it is what the ledger says.
/// </summary>
public sealed class LeaveEntry : BaseEntity
{
    private LeaveEntry() { }

    public LeaveEntry(
        Guid companyId, Guid employeeId, string employeeName, Guid leaveTypeId, string leaveTypeName,
        LeaveEntryKind kind, DateTime fromDate, DateTime toDate, decimal days, string? notes,
        string deviceId, string createdBy)
    {
        // An adjustment may be either sign but not zero; any other kind must be above zero. For
        // example, -2 is fine as an adjustment but throws for a leave, and 0 always throws.
        var adjusting = kind == LeaveEntryKind.Adjustment;
        if (adjusting ? days == 0m : days <= 0m) throw new ArgumentException("Enter the days.", nameof(days));
        // Dates are compared by day, so a one-day leave with equal dates passes. Days is never
        // checked against the range: 3 days over a 5-day range is accepted.
        if (toDate.Date < fromDate.Date) throw new ArgumentException("The last day is before the first.", nameof(toDate));

        CompanyId = companyId;
        EmployeeId = employeeId;
        // A null name is stored as an empty string, not null.
        EmployeeName = (employeeName ?? string.Empty).Trim();
        LeaveTypeId = leaveTypeId;
        LeaveTypeName = (leaveTypeName ?? string.Empty).Trim();
        Kind = kind;
        FromDate = fromDate.Date;
        ToDate = toDate.Date;
        Days = days;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        DeviceId = deviceId;
        CreatedBy = createdBy;
        ModifiedBy = createdBy;
    }

    public Guid CompanyId { get; private set; }
    public Guid EmployeeId { get; private set; }

    // Display copies, kept so the screen need not look every row up again.
    public string EmployeeName { get; private set; } = string.Empty;
    public Guid LeaveTypeId { get; private set; }
    public string LeaveTypeName { get; private set; } = string.Empty;

    public LeaveEntryKind Kind { get; private set; }
    public DateTime FromDate { get; private set; }

    public DateTime ToDate { get; private set; }

    /// <summary>positive for a leave; an adjustment may be either sign</summary>
    public decimal Days { get; private set; }
    public string? Notes { get; private set; }

    /// <summary>
    /// The final settlement that carried this leave off the books, where there
    /// was one; null otherwise.
    /// </summary>
    public Guid? FinalSettlementId { get; private set; }

    public void SetFinalSettlement(Guid settlementId, string modifiedBy)
    {
        FinalSettlementId = settlementId;
        ModifiedOn = DateTime.UtcNow;
        ModifiedBy = modifiedBy;
    }
}
