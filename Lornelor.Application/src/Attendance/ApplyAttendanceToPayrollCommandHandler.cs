/*
 * Applies a submitted attendance sheet to a draft payroll run of the caller's company. After the
 * permission, company and non-negative checks, it loads the run and refuses any run not in Draft
 * status. It then reads the company options to learn whether overtime is paid and which allowance
 * carries it. Each salary line on the run whose employee is on the sheet gets the sheet's unpaid
 * days and, when overtime is paid, a freshly computed overtime item. The lines are reworked and
 * stored back on the run, reporting how many lines changed, which sheet employees had no salary
 * line, and the total overtime.
 */
using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Payroll;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Attendance;

/// <summary>
/// Carries the attendance into payroll — unpaid absence comes off the salary —
/// only while the run is still pending, since a payroll that's posted can't be edited.
/// </summary>
public sealed class ApplyAttendanceToPayrollCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    : IRequestHandler<ApplyAttendanceToPayrollCommand, Result<AttendanceApplied>>
{
    public async Task<Result<AttendanceApplied>> Handle(
        ApplyAttendanceToPayrollCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(currentUser, "CanManageCompany", "run the payroll");
        if (denied is not null) return Result.Failure<AttendanceApplied>(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<AttendanceApplied>();

        // One negative entry rejects the whole sheet before any payroll data is read.
        if (request.Lines.Any(l => l.UnpaidDays < 0 || l.OvertimeHours < 0))
            return Result.Failure<AttendanceApplied>("Days and hours can't be below zero.");

        // Filtering by company and the deleted flag makes another company's run, or a deleted one,
        // read as not found.
        var run = await db.PayrollRuns.FirstOrDefaultAsync(
            r => r.Id == request.RunId && r.CompanyId == companyId && !r.IsDeleted, ct);
        if (run is null) return Result.Failure<AttendanceApplied>("Payroll run not found.");
        if (run.Status != PayrollRunStatus.Draft)
            return Result.Failure<AttendanceApplied>(
                $"The payroll for {run.Month:MMMM yyyy} is posted; cancel it first to change it.");

        var options = await CompanyOptions.LoadAsync(db, companyId, ct);
        var attendance = options.Attendance;
        var overtimeItem = AttendanceStore.OvertimeItem(PayItems.Of(options.Payroll));

        // Overtime is paid with the "Overtime" allowance. Without it there's nowhere
        // to put the money, and silently dropping the hours would mean unpaid work
        // looking like no work.
        if (attendance.PayOvertime && request.Lines.Any(l => l.OvertimeHours > 0) && overtimeItem is null)
            return Result.Failure<AttendanceApplied>(
                "There is no \"Overtime\" allowance to pay overtime with. Add one under Payroll › Allowances and Deductions.");

        var current = PayrollRunStore.Parse(run.LinesJson);
        var currentInputs = current.Select(l => l.Input).ToList();

        // Duplicate rows for one employee collapse to the last row, so rows of 2 and then 3 unpaid
        // days apply 3.
        var byEmployee = request.Lines.GroupBy(l => l.EmployeeId).ToDictionary(g => g.Key, g => g.Last());
        var employeeIds = byEmployee.Keys.ToList();

        var employees = await db.Employees
            .AsNoTracking()
            .Where(e => e.CompanyId == companyId && employeeIds.Contains(e.Id))
            .ToListAsync(ct);

        var updated = 0;
        decimal overtimePay = 0m;

        // Every run line is kept in order, and unmatched lines pass through unchanged; ToList runs
        // the lambda at once, so updated and overtimePay are final before they are used below.
        var imported = currentInputs.Select(line =>
        {
            // Only lines that carry the salary take the attendance.
            if (!line.IncludesSalary || !byEmployee.TryGetValue(line.EmployeeId, out var pay))
                return line;

            updated++;
            var items = line.Items;

            if (attendance.PayOvertime && overtimeItem is not null)
            {
                // An employee not found for this company gets zero overtime, which still strips
                // any overtime item already on the line.
                var employee = employees.FirstOrDefault(e => e.Id == line.EmployeeId);
                var amount = employee is null ? 0m : AttendanceCalculator.OvertimePay(
                    employee.BasicSalary + employee.MonthlyAllowances, run.Month,
                    pay.OvertimeHours, attendance.For(attendance.RuleFor(employee.Id)));

                overtimePay += amount;

                // The old overtime item is dropped before the new one is added, so applying a
                // sheet again replaces the amount instead of stacking it; a zero amount leaves no
                // item.
                var without = line.Items.Where(i => i.ItemId != overtimeItem.Id).ToList();
                if (amount > 0) without.Add(PayItems.Line(overtimeItem, amount));
                items = without;
            }

            // The decimal Math.Round rounds halves to even, so 2.25 days becomes 2.2; when
            // overtime isn't paid the items stay as they were.
            return line with { UnpaidDays = Math.Round(pay.UnpaidDays, 1), Items = items };
        }).ToList();

        // Someone on the sheet but not paid a salary on this run gets nothing
        // applied — name them so it doesn't go unnoticed.
        var onRun = imported.Where(l => l.IncludesSalary).Select(l => l.EmployeeId).ToHashSet();
        var names = (await db.Employees.AsNoTracking()
                .Where(e => e.CompanyId == companyId && employeeIds.Contains(e.Id))
                .Select(e => new { e.Id, e.Name })
                .ToListAsync(ct))
            .Where(e => !onRun.Contains(e.Id))
            .Select(e => e.Name).OrderBy(n => n).ToList();

        var worked = await PayrollRunStore.WorkAsync(db, companyId, run.Month, imported, ct);

        // The run's own payment date, paying account and notes are passed back, so only its lines
        // change.
        PayrollRunStore.Store(run, run.PaymentDate, run.PaidFromAccountId, run.Notes,
            worked,
            currentUser.UserId?.ToString() ?? currentUser.Username);

        // Nothing is persisted until this save, so a failure earlier leaves the run untouched.
        await db.SaveChangesAsync(currentUser.UserId?.ToString() ?? currentUser.Username, ct);

        return Result.Success(new AttendanceApplied(updated, names, overtimePay));
    }
}
