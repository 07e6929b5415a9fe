/*
 * Records that carry payroll runs to callers: a full run holding each employee's PayrollLine, with
 * its totals summed from those lines, and a single row for the run list whose status is turned
 * into display text.
 */
namespace Lornelor.Application.Features.Payroll;

using Lornelor.Domain.Entities;

/// <summary>A full payroll run with every employee's payslip.</summary>
public sealed record PayrollRunDto(
    Guid Id, string Number, DateTime Month, DateTime PaymentDate, PayrollRunStatus Status,
    Guid? PaidFromAccountId, string? PaidFromName, string? Notes,
    IReadOnlyList<PayrollLine> Lines, Guid? JournalEntryId)
{
    public bool IsDraft => Status == PayrollRunStatus.Draft;
    /// <summary>
    /// Every total is summed from Lines again on each read rather than stored, so a run with no
    /// lines shows zero.
    /// </summary>
    public decimal TotalEarnings => Lines.Sum(l => l.Earnings);
    public decimal TotalGross => Lines.Sum(l => l.GrossPay);
    public decimal TotalDeductions => Lines.Sum(l => l.TotalDeductions);
    public decimal TotalTax => Lines.Sum(l => l.IncomeTax);
    public decimal TotalEobi => Lines.Sum(l => l.EobiEmployee);
    public decimal TotalPf => Lines.Sum(l => l.PfEmployee);
    public decimal TotalNet => Lines.Sum(l => l.Net);
}

/// <summary>One row of the run list.</summary>
public sealed record PayrollRunSummaryDto(
    Guid Id, string Number, DateTime Month, DateTime PaymentDate, PayrollRunStatus Status,
    int EmployeeCount, decimal TotalGross, decimal TotalNet)
{
    /// <summary>
    /// Any status besides Posted or Cancelled shows as "Draft".
    /// </summary>
    public string StatusText => Status switch
    {
        PayrollRunStatus.Posted => "Posted",
        PayrollRunStatus.Cancelled => "Cancelled",
        _ => "Draft",
    };
}
