namespace Lornelor.Domain.Entities;

/// <summary>
/// Whether money given to an employee is a loan or an advance against pay.
/// </summary>
public enum EmployeeLoanKind
{
    Loan,
    Advance
}
