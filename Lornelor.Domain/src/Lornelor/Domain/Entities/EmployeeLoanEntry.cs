namespace Lornelor.Domain.Entities;

/// <summary>
/// What an employee loan row records: money given (Out), paid back in cash or bank (In), taken off
/// pay (Recovery), a reversal, or the balance carried in from before.
/// </summary>
public enum EmployeeLoanEntry
{
    Out,
    In,
    Recovery,
    Reversal,
    BalanceBroughtForward,
    Repaid = In,
    PaidBack = In
}
