using System;
using System.Collections.Generic;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Identity block of the salary slip.
/// </summary>
public sealed record SlipEmployee(
    string? Department,
    string? Phone,
    string? BankAccount,
    string? EobiStatus);

/// <summary>EOBI / EPF shares and balances.</summary>
public sealed record SlipPf(
    decimal EmployeeShare,
    decimal EmployerShare,
    decimal BalanceEmployee,
    decimal BalanceEmployer)
{
    /// <summary>
    /// Computed on each read, so it always matches the two stored balances, e.g. 1,200 + 800 gives
    /// 2,000.
    /// </summary>
    public decimal Balance => BalanceEmployee + BalanceEmployer;
}

/// <summary>
/// Outstanding balances — Advance and Loan.
/// </summary>
public sealed record SlipLoans(decimal Advance, decimal Loan)
{
    /// <summary>
    /// Derived on each read rather than stored, e.g. 5,000 advance plus 20,000 loan gives 25,000.
    /// </summary>
    public decimal Total => Advance + Loan;
}

/// <summary>
/// Attendance summary for the period, optionally with day-level detail.
/// </summary>
public sealed record SlipAttendance(
    int WorkingDays,
    decimal Present,
    int Absent,
    int HalfDays,
    int LateArrivals,
    int LateMinutes,
    int MissingPunches,
    decimal OvertimeHours,
    IReadOnlyList<SlipDay>? Days = null);

/// <summary>
/// One attendance row per day. In and Out are nullable, so a day can carry one punch or none.
/// </summary>
public sealed record SlipDay(
    DateTime Date,
    DateTime? In,
    DateTime? Out,
    decimal Hours,
    int LateMinutes,
    decimal OvertimeHours,
    string? Status);
