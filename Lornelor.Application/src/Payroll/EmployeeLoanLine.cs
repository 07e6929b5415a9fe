namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// One line of an employee's loan/advance ledger. <see cref="Given"/> holds the
/// advances and loans given to the employee, <see cref="Recovered"/> what was
/// recorded back against them.
/// </summary>
/// <remarks>
/// The advance balance and the loan balance stand side by side rather than netting
/// into one figure; <see cref="Balance"/> gives their sum.
/// </remarks>
public sealed record EmployeeLoanLine(
    DateTime Date,
    string Reference,
    string Kind,
    string Description,
    decimal Given,
    decimal Recovered,
    decimal AdvanceBalance,
    decimal LoanBalance,
    Guid? EntryId = null)
{
    /// <summary>
    /// Computed on every read and never stored, so it always matches the two balances, including on
    /// copies made with `with`.
    /// </summary>
    public decimal Balance => AdvanceBalance + LoanBalance;
}
