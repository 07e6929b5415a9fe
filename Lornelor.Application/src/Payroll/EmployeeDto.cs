/*
 * Holds one employee's payroll data as an immutable record: identity and contact fields, salary
 * parts, income tax, EOBI and provident-fund settings with their opening balances, and an optional
 * list of pay items. Every parameter after IsActive has a default, so a caller can pass only the
 * first six.
 */
namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// <see cref="MonthlySalary"/> is not persisted: it is basic + monthly
/// allowances <i>plus standing allowances</i>.
/// <see cref="StandingDeductions"/> does <i>not</i> fold in.
/// </summary>
public record EmployeeDto(
    Guid Id,
    string Code,
    string Name,
    string? Designation,
    decimal BasicSalary,
    bool IsActive,
    decimal MonthlyAllowances = 0m,
    string? Cnic = null,
    DateTime? JoinedOn = null,
    bool IncomeTaxApplies = true,
    bool EobiApplies = false,
    int? OpeningTaxYear = null,
    decimal OpeningTaxableSalary = 0m,
    decimal OpeningTaxDeducted = 0m,
    IReadOnlyList<EmployeePayItem>? Items = null,
    decimal StandingAllowances = 0m,
    decimal StandingDeductions = 0m,
    DateTime? ResignedOn = null,
    string? InactiveReason = null,
    string? Email = null,
    string? Department = null,
    string? Phone = null,
    string? BankAccount = null,
    bool PfApplies = false,
    decimal PfOpeningEmployee = 0m,
    decimal PfOpeningEmployer = 0m,
    DateTime? PfOpeningDate = null)
{
    /// <summary>
    /// Computed on every read, so a `with` copy that changes any of the three parts gets a matching
    /// total; for example 50,000 basic plus 5,000 monthly plus 2,000 standing gives 57,000.
    /// </summary>
    public decimal MonthlySalary => BasicSalary + MonthlyAllowances + StandingAllowances;
}
