using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Payroll;

/// <summary>An employee's standing dues to the company.</summary>
public sealed record EmployeeLoanBalanceDto(
    Guid EmployeeId,
    string Code,
    string Name,
    bool IsActive,
    decimal AdvanceGiven,
    decimal AdvanceRecovered,
    decimal LoanGiven,
    decimal LoanRecovered,
    decimal AdvanceInstalment,
    decimal LoanInstalment)
{
    /// <summary>
    /// Goes negative if more has been recovered than was given.
    /// </summary>
    public decimal AdvanceBalance => AdvanceGiven - AdvanceRecovered;

    public decimal LoanBalance => LoanGiven - LoanRecovered;

    public decimal Balance => AdvanceBalance + LoanBalance;

    /// <summary>
    /// What the next salary takes back — the lesser of the instalment and the
    /// outstanding, so a balance is never repaid negative or twice over.
    /// </summary>
    public decimal NextAdvanceRecovery => Math.Clamp(AdvanceInstalment, 0, Math.Max(0, AdvanceBalance));

    /// <summary>
    /// The upper bound is never below zero, so Clamp cannot throw. An instalment of 5,000 against
    /// 3,000 outstanding recovers 3,000. A negative balance or instalment recovers 0.
    /// </summary>
    public decimal NextLoanRecovery => Math.Clamp(LoanInstalment, 0, Math.Max(0, LoanBalance));
}
