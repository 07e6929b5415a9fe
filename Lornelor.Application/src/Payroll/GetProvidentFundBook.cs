/*
 * Declares a parameterless request for provident fund balances and the records that carry the
 * answer: per-employee totals split into employee and employer shares, and ledger lines.
 */
using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Payroll;

public sealed record GetProvidentFundBookQuery() : IRequest<Result<IReadOnlyList<PfBalanceDto>>>;

public sealed record PfBalanceDto(
    Guid EmployeeId, string Code, string Name, bool IsActive, bool PfApplies,
    decimal OpeningEmployee, decimal OpeningEmployer,
    decimal AddedEmployee, decimal AddedEmployer,
    decimal PaidOutEmployee, decimal PaidOutEmployer)
{
    /// <summary>
    /// Each share's balance is opening plus added minus paid out, so 1000 + 200 - 300 gives 900;
    /// payouts above that go negative.
    /// </summary>
    public decimal BalanceEmployee => OpeningEmployee + AddedEmployee - PaidOutEmployee;
    public decimal BalanceEmployer => OpeningEmployer + AddedEmployer - PaidOutEmployer;
    public decimal Balance => BalanceEmployee + BalanceEmployer;
}

/// <summary>
/// One line of an employee's provident fund ledger.
/// </summary>
public sealed record PfLedgerLine(
    DateTime Date, string Reference, string Description,
    decimal Employee, decimal Employer, decimal Balance, Guid? PayoutId = null)
{
    /// <summary>
    /// Total is this line's movement across both shares, not the running Balance.
    /// </summary>
    public decimal Total => Employee + Employer;
}
