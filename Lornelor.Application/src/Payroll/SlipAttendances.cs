using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Attendance;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>Per-employee salary-slip attendance, keyed by (employee, slip month).</summary>
internal static class SlipAttendances
{
    /// <summary>
    /// The slip's attendance for every (employee, month): the month's punches bucketed by
    /// machine id, then run through <see cref="AttendanceCalculator"/> under the employee's
    /// own working-time rules.
    /// </summary>
    public static async Task<Dictionary<(Guid, DateTime), SlipAttendance>> LoadAsync(IApplicationDbContext db,
        Guid companyId, AttendanceOptions options, IReadOnlyList<Employee> employees,
        IReadOnlyList<DateTime> months, CancellationToken ct)
    {
        var result = new Dictionary<(Guid, DateTime), SlipAttendance>();
        if (employees.Count == 0 || months.Count == 0) return result;
        var machines = AttendanceCalculator.MachineIds(
            employees.Select(e => (e.Id, e.Code, e.AttendanceId)).ToList());
        if (machines.Count == 0) return result;
        // A punch's work day may fall on a neighbouring day, so the query reaches one day before
        // the first month and two days past the last. For a last month of 1 March, `to` is 3
        // April, exclusive. The per-month filter below decides which month each punch counts in.
        var from = months.Min().AddDays(-1);
        var to = months.Max().AddMonths(1).AddDays(2);
        var punches = await db.AttendancePunches.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted
                && p.PunchTime >= from && p.PunchTime < to)
            .Select(p => new { p.MachineUserId, p.PunchTime })
            .ToListAsync(ct);
        // Ids go through Key here and again at the lookup below. Both sides must match, or an
        // employee's punches are silently missed.
        var byMachine = punches.GroupBy(p => AttendanceCalculator.Key(p.MachineUserId))
            .ToDictionary(g => g.Key, g => g.Select(p => p.PunchTime).ToList());
        if (byMachine.Count == 0) return result;
        // Leave fills the days without punches, as on the attendance sheet.
        var company = await CompanyOptions.LoadAsync(db, companyId, ct);
        var leave = company.Features.Leave
            ? await LeaveBook.DaysAsync(db, companyId, company.Payroll.Leave, options, from, to, ct)
            : new Dictionary<Guid, Dictionary<DateTime, (string Type, bool Paid)>>();
        var today = DateTime.Today;
        foreach (var e in employees)
        {
            // No machine id, or no punches at all: no attendance. A slip must stay computable
            // (plain full-month pay) for a new or punch-less employee.
            if (!machines.TryGetValue(e.Id, out var machine)
                || !byMachine.TryGetValue(AttendanceCalculator.Key(machine.Item1), out var times)) continue;
            var rule = options.RuleFor(e.Id);
            var own = options.For(rule);
            foreach (var month in months)
            {
                var days = times
                    .Where(t => { var d = AttendanceCalculator.WorkDay(t, own); return d.Year == month.Year && d.Month == month.Month; })
                    .ToList();
                // A month with no punches on its work days gets no entry, the same as an employee
                // with no punches at all.
                if (days.Count == 0) continue;
                var s = AttendanceCalculator.Work(month, days, options, e.JoinedOn, today, rule, leave.GetValueOrDefault(e.Id));
                result[(e.Id, month)] = new SlipAttendance(s.WorkingDays, s.PresentDays, s.AbsentDays,
                    s.HalfDays, s.Lates, s.LateMinutes, s.MissingPunches, Math.Round(s.OvertimeHours, 2),
                    s.Days.Select(d => new SlipDay(d.Date, d.In, d.Out, Math.Round(d.Hours, 2),
                        d.LateMinutes, Math.Round(d.OvertimeHours, 2), d.Status)).ToList());
            }
        }
        return result;
    }
}
