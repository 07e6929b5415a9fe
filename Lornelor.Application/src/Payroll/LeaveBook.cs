using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Attendance;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Reads the leave book: balances per employee and leave days for payroll.
/// </summary>
public static class LeaveBook
{
    /// <summary>
    /// How many of the calendar days from <paramref name="from"/> to <paramref name="to"/>
    /// are working days under this rules set.
    /// </summary>
    public static decimal WorkingDays(DateTime from, DateTime to, AttendanceOptions rules)
    {
        // Holidays may be null, and they are compared by date only.
        var holidays = (rules.Holidays ?? new List<DateTime>()).Select(h => h.Date).ToHashSet();
        var days = 0;
        // Both ends are inclusive. If from is after to, the result is 0.
        for (var d = from.Date; d <= to.Date; d = d.AddDays(1))
            if (!rules.OffDays.Contains(d.DayOfWeek) && !holidays.Contains(d))
                days++;
        return days;
    }

    /// <summary>
    /// Every <paramref name="employeeIds"/>'s balance, current year only. Null = everyone.
    /// </summary>
    public static async Task<IReadOnlyList<LeaveBalanceDto>> LoadAsync(
        IApplicationDbContext db, Guid companyId, LeaveOptions options, DateTime asOf,
        IReadOnlyCollection<Guid>? employeeIds, CancellationToken ct)
    {
        var employees = await db.Employees.AsNoTracking()
            .Where(e => e.CompanyId == companyId && !e.IsDeleted)
            .Where(e => employeeIds == null || employeeIds.Contains(e.Id))
            .OrderBy(e => e.Code).ToListAsync(ct);

        var entries = (await db.LeaveEntries.AsNoTracking()
            .Where(l => l.CompanyId == companyId && !l.IsDeleted)
            .Where(l => employeeIds == null || employeeIds.Contains(l.EmployeeId))
            .ToListAsync(ct)).ToLookup(l => l.EmployeeId);

        // Types anyone has used plus every active one.
        var types = options.AllTypes.Where(t => t.IsActive || entries.Any(g => g.Any(l => l.LeaveTypeId == t.Id))).ToList();
        var thisYear = options.YearOf(asOf);

        // An employee with no entries gets an empty group, not an error.
        return employees.Select(e => Balance(e, entries[e.Id].ToList(), types, options, thisYear)).ToList();
    }

    private static LeaveBalanceDto Balance(
        Employee e, List<LeaveEntry> mine, IReadOnlyList<LeaveType> types, LeaveOptions options, DateTime thisYear)
    {
        // Years run from the year of the employee's earliest entry, or the current year if there
        // are none. This never starts before the joining year, and never after the current year.
        var first = mine.Count == 0 ? thisYear : options.YearOf(mine.Min(l => l.FromDate));
        if (e.JoinedOn is { } joined && options.YearOf(joined) > first)
            first = options.YearOf(joined);
        if (first > thisYear) first = thisYear;

        var rows = new List<LeaveTypeBalance>();
        foreach (var t in types)
        {
            decimal brought = 0;
            decimal entitlement;
            LeaveTypeBalance row = null!;

            // Each year is worked through in order so the carry-forward builds up. Only the last
            // year's row, the current one, is kept.
            for (var yearStart = first; yearStart <= thisYear; yearStart = yearStart.AddYears(1))
            {
                var of = mine.Where(l => l.LeaveTypeId == t.Id && options.YearOf(l.FromDate) == yearStart).ToList();
                // Unpaid types get no allocation and earn no carry-forward.
                entitlement = t.Paid ? Entitlement(t, e.JoinedOn, yearStart) : 0;

                row = new LeaveTypeBalance(
                    t.Id, t.Name, t.Paid, t.Encashable,
                    Opening: brought + of.Where(l => l.Kind == LeaveEntryKind.Credit).Sum(l => l.Days),
                    Allocated: entitlement,
                    Taken: of.Where(l => l.Kind == LeaveEntryKind.Debit).Sum(l => l.Days),
                    Withdrawn: of.Where(l => l.Kind == LeaveEntryKind.Withdraw).Sum(l => l.Days),
                    Deducted: of.Where(l => l.Kind == LeaveEntryKind.Deduct).Sum(l => l.Days));
                // Only paid types carry forward. A negative balance carries nothing, and the carry
                // is capped at CarryForwardMax, with a negative cap treated as 0.
                brought = t.Paid ? Math.Min(Math.Max(0, row.Balance), Math.Max(0, t.CarryForwardMax)) : 0;
            }
            rows.Add(row);
        }

        return new LeaveBalanceDto(e.Id, e.Code, e.Name, e.IsActive, thisYear, rows);
    }

    private static decimal Entitlement(LeaveType t, DateTime? joinedOn, DateTime yearStart)
    {
        if (joinedOn is not { } joined) return t.DaysPerYear;
        if (joined < yearStart) return t.DaysPerYear;
        var next = yearStart.AddYears(1);
        if (joined >= next) return 0;
        var months = (next.Year - joined.Year) * 12 + next.Month - joined.Month;
        // Months count from the joining month to the year end, with the joining month counted in
        // full, and the result is rounded to the nearest half day. For example, 15 days a year and
        // a join in April of a January year give 9 months, 11.25 days, rounded to 11.5.
        return Math.Round(t.DaysPerYear * months / 12m * 2, MidpointRounding.AwayFromZero) / 2;
    }

    /// <summary>
    /// Payroll's read: per employee, per day of leave in the range, the leave type and
    /// whether it is paid. Holidays and off days inside a leave are included - payroll
    /// decides what they mean, this only says a day is leave. A leave recorded with fewer
    /// days than the working days it spans is left out.
    /// </summary>
    public static async Task<Dictionary<Guid, Dictionary<DateTime, (string Type, bool Paid)>>> DaysAsync(
        IApplicationDbContext db, Guid companyId, LeaveOptions options, AttendanceOptions attendance,
        DateTime from, DateTime to, CancellationToken ct)
    {
        var entries = await db.LeaveEntries.AsNoTracking()
            .Where(l => l.CompanyId == companyId && !l.IsDeleted && l.Kind == LeaveEntryKind.Debit
                     && l.FromDate <= to && l.ToDate >= from)
            .ToListAsync(ct);

        var types = options.AllTypes.ToDictionary(t => t.Id);
        var result = new Dictionary<Guid, Dictionary<DateTime, (string, bool)>>();

        foreach (var l in entries)
        {
            var rules = attendance.For(attendance.RuleFor(l.EmployeeId));
            // Attendance rules are looked up per employee, so working days can differ between
            // employees.
            if (l.Days < WorkingDays(l.FromDate, l.ToDate, rules)) continue;

            // A leave type not found in the options is treated as paid.
            var paid = !types.TryGetValue(l.LeaveTypeId, out var type) || type.Paid;
            if (!result.TryGetValue(l.EmployeeId, out var days))
                result[l.EmployeeId] = days = new Dictionary<DateTime, (string, bool)>();
            // Both ends are inclusive. A day covered by two debit entries takes the later entry's
            // type.
            for (var d = l.FromDate; d <= l.ToDate; d = d.AddDays(1))
                days[d] = (l.LeaveTypeName, paid);
        }

        return result;
    }

    public static async Task<Dictionary<Guid, decimal>> UnpaidDaysAsync(
        IApplicationDbContext db, Guid companyId, LeaveOptions options, AttendanceOptions attendance,
        DateTime month, CancellationToken ct)
    {
        var start = new DateTime(month.Year, month.Month, 1);
        // This is the last calendar day of the month, so both ends are inclusive.
        var end = start.AddMonths(1).AddDays(-1);
        var unpaid = options.AllTypes.Where(t => !t.Paid).Select(t => t.Id).ToList();
        // With no unpaid types there is nothing to count, so the query is skipped.
        if (unpaid.Count == 0) return new();

        var entries = await db.LeaveEntries.AsNoTracking()
            .Where(l => l.CompanyId == companyId && !l.IsDeleted && l.Kind == LeaveEntryKind.Debit
                     && unpaid.Contains(l.LeaveTypeId) && l.FromDate <= end && l.ToDate >= start)
            .ToListAsync(ct);

        var result = new Dictionary<Guid, decimal>();
        foreach (var l in entries)
        {
            // A leave inside the month counts its recorded days; a clipped leave counts
            // its working days in the overlap only.
            var days = l.FromDate >= start && l.ToDate <= end
                ? l.Days
                : WorkingDays(l.FromDate < start ? start : l.FromDate,
                              l.ToDate > end ? end : l.ToDate,
                              attendance.For(attendance.RuleFor(l.EmployeeId)));
            // One employee's several leaves in the month add up.
            result[l.EmployeeId] = result.GetValueOrDefault(l.EmployeeId) + days;
        }
        return result;
    }
}
