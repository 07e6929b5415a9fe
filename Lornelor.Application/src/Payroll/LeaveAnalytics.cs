namespace Lornelor.Application.Features.Payroll;

/// <summary>One leave type's position in an employee's year.</summary>
public sealed record LeaveTypeBalance(
    Guid TypeId, string Name, bool Paid, bool Encashable,
    decimal Opening, decimal Allocated, decimal Taken, decimal Withdrawn,
    decimal Deducted)
{
    /// <summary>
    /// Days the employee can still use or encash: the opening balance (carried in plus
    /// credits) plus this year's allocation, less what's been taken, what's already been
    /// withdrawn as encashment and what was deducted.  Unpaid leave draws no balance at all.
    /// </summary>
    public decimal Balance => Paid
        ? Opening + Allocated - Taken - Withdrawn - Deducted
        : 0;
}

/// <summary>The balance picture for one employee's leave year.</summary>
public sealed record LeaveBalanceDto(
    Guid EmployeeId, string Code, string Name, bool IsActive,
    DateTime YearStart, IReadOnlyList<LeaveTypeBalance> Types)
{
    /// <summary>
    /// Unpaid types add nothing, since their Balance is always zero.
    /// </summary>
    public decimal Balance => Types.Sum(t => t.Balance);
    /// <summary>
    /// Counts unpaid leave too, which Balance leaves out.
    /// </summary>
    public decimal TakenThisYear => Types.Sum(t => t.Taken);
}
