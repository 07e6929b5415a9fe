namespace Lornelor.Application.Features.Payroll;

/// <summary>Printable salary slip for one payment, with earnings and deductions totalled.</summary>
public sealed record SalarySlipDto(
    Guid PaymentId,
    string DocumentNumber,
    Guid EmployeeId,
    string EmployeeCode,
    string EmployeeName,
    string Designation,
    string? Cnic,
    DateTime? JoinedOn,
    DateTime Month,
    DateTime PaymentDate,
    string? RunNumber,
    string? PaidFrom,
    IReadOnlyList<PayLine> Earnings,
    IReadOnlyList<PayLine> Deductions,
    decimal UnpaidDays,
    decimal TaxableToDate,
    decimal TaxToDate,
    int TaxYear,
    // Richer, slip-only data (defaulted so existing callers are unaffected).
    int DaysInMonth = 0,
    decimal DayRate = 0m,
    SlipAttendance? Attendance = null,
    SlipTax? Tax = null,
    string? EmployeeEmail = null,
    SlipEmployee? Employee = null,
    SlipPf? Pf = null,
    SlipLoans? Loans = null)
{
    /// <summary>
    /// An empty list totals zero.
    /// </summary>
    public decimal TotalEarnings    => Earnings.Sum(e => e.Amount);
    public decimal TotalDeductions  => Deductions.Sum(d => d.Amount);
    /// <summary>
    /// Not clamped, so deductions larger than earnings give a negative net.
    /// </summary>
    public decimal Net              => TotalEarnings - TotalDeductions;
    /// <summary>
    /// TaxYear is the year the tax year ends in: 2025 reads "2024-25", and 2000 reads "1999-00".
    /// </summary>
    public string TaxYearText       => $"{TaxYear - 1}-{TaxYear % 100:00}";

    /// <summary>Days in the month less the unpaid days, never below zero.</summary>
    public decimal PaidDays => Math.Max(0m, DaysInMonth - UnpaidDays);
}
