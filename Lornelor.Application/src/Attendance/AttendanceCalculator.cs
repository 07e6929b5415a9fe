namespace Lornelor.Application.Features.Attendance;

/// <summary>Punches -> minutes -> money. Pure on purpose - no I/O.</summary>
public static class AttendanceCalculator
{
    /// <summary>
    /// Shifts the punch back by DayBegins before taking the date, so a night punch belongs to the
    /// shift it ends. With DayBegins of 4 h, a 02:30 punch on the 5th counts for the 4th.
    /// </summary>
    public static DateTime WorkDay(DateTime punch, AttendanceOptions o) => (punch - o.DayBegins).Date;

    /// <summary>
    /// <paramref name="leave"/> maps a day to (type, paid); it fills in a day the machine has no punch for.
    /// </summary>
    public static AttendanceSummary Work(
        DateTime month,
        IEnumerable<DateTime> punches,
        AttendanceOptions o,
        DateTime? joinedOn,
        DateTime today,
        EmployeeAttendanceRule? rule = null,
        IReadOnlyDictionary<DateTime, (string Type, bool Paid)>? leave = null)
    {
        month = new DateTime(month.Year, month.Month, 1);
        // Must run before the grouping below, because WorkDay reads DayBegins from these options.
        o = o.For(rule);
        var r = rule ?? new EmployeeAttendanceRule();

        // Each day's punches are sorted ascending; the duplicate filter and first/last depend on
        // that order.
        var byDay = punches.GroupBy(p => WorkDay(p, o)).ToDictionary(g => g.Key, g => g.OrderBy(p => p).ToList());
        var holidays = (o.Holidays ?? []).Select(h => h.Date).ToHashSet();
        var norm = o.WorkHours;

        var days = new List<AttendanceDay>();
        for (var d = month; d.Month == month.Month; d = d.AddDays(1))
        {
            var raw = byDay.GetValueOrDefault(d) ?? [];

            // A phone tap registers more than once, a second or two apart, and each becomes its
            // own record, so only punches a plausible number of minutes apart count; a real break
            // passes it easily. Both ends of the day use the CLEANED list.
            var list = new List<DateTime>();
            // Each punch is compared with the last punch kept, not the last one read. So 08:00,
            // 08:03 and 08:06 keep 08:00 and 08:06.
            foreach (var p in raw)
                if (list.Count == 0 || p - list[^1] >= SamePunch)
                    list.Add(p);
            var first = list.Count > 0 ? (DateTime?)list[0] : null;
            // A single punch gives no end time, so one tap is never both arrival and departure.
            var last = list.Count > 1 ? (DateTime?)list[^1] : null;
            var hours = Hours(list, r.Punches, o);

            // Too recent to judge - do not count it absent.
            if (d >= today.Date || (joinedOn is { } j && d < j.Date))
            {
                days.Add(new AttendanceDay(d, AttendanceDayKind.NotCounted, first, last, list.Count, hours, 0, 0, 0,
                    d >= today.Date ? "Not over yet" : "Before joining"));
                continue;
            }

            // A holiday that falls on an off day is reported as a holiday.
            var kind = holidays.Contains(d) ? AttendanceDayKind.Holiday
                : o.OffDays.Contains(d.DayOfWeek) ? AttendanceDayKind.WeeklyOff
                : AttendanceDayKind.Working;

            if (kind != AttendanceDayKind.Working)
            {
                // On a holiday or off day every hour worked counts as overtime, not only hours
                // beyond WorkHours.
                var pay = r.NoOvertime || r.Exempt ? 0 : Overtime(hours, o);
                days.Add(new AttendanceDay(d, kind, first, last, list.Count, hours, 0, pay, 0,
                    list.Count == 0 ? (kind == AttendanceDayKind.Holiday ? "Holiday" : "Weekly off")
                                    : $"Worked on {(kind == AttendanceDayKind.Holiday ? "a holiday" : "a day off")}"));
                continue;
            }

            if (r.Exempt)
            {
                // No fingerprint at all, but present - deliberately not in the register.
                days.Add(new AttendanceDay(d, kind, first, last, list.Count, hours, 0, 0, 0, "Present (not on the machine)"));
                continue;
            }

            if (first == null)
            {
                if (leave != null && leave.TryGetValue(d, out var lv))
                    // No punch, but a leave record. An unpaid one is not a free day.
                    days.Add(new AttendanceDay(d, kind, null, null, 0, 0, 0, 0,
                        lv.Paid ? 0 : 1, lv.Paid ? lv.Type + " leave" : lv.Type + " leave (unpaid)"));
                else
                    days.Add(new AttendanceDay(d, kind, null, null, 0, 0, 0, 0, 1, "Absent"));
                continue;
            }

            // This is negative for early arrival. Once late exceeds GraceMinutes, all of it
            // counts: with grace 10, arriving 12 minutes late records 12.
            var late = (int)Math.Floor((first.Value - (d + o.ShiftStart)).TotalMinutes);
            var lateMin = !r.NoLate && late > o.GraceMinutes ? late : 0;

            if (r.Punches == AttendancePunchRule.OnePunch)
            {
                days.Add(new AttendanceDay(d, kind, first, last, list.Count, hours, lateMin, 0, 0,
                    "Present" + (lateMin > 0 ? $", late {lateMin} min" : "")));
                continue;
            }

            if (last == null)
            {
                // A lone punch is not absent, but it earns no hours and no overtime.
                days.Add(new AttendanceDay(d, kind, first, null, 1, 0, lateMin, 0, 0, "One punch only" + (lateMin > 0 ? ", late" : "")));
                continue;
            }

            var netEnd = d + o.ShiftStart + TimeSpan.FromHours((double)o.ShiftHours);
            var early = (int)Math.Floor((netEnd - last.Value).TotalMinutes);
            // A null EarlyLeaveMinutes turns early-leave tracking off.
            var earlyMin = !r.NoEarlyLeave && o.EarlyLeaveMinutes is { } tol && early > tol ? early : 0;

            // A HalfDayBelowHours of zero or less turns half days off. A half day carries 0.5
            // absence.
            var isHalf = o.HalfDayBelowHours > 0 && hours < o.HalfDayBelowHours;
            // Overtime is measured against WorkHours, while early leaving is measured against
            // ShiftHours.
            var ot = r.NoOvertime ? 0 : Overtime(hours - norm, o);

            var notes = isHalf ? "Half day" : "Present";
            if (lateMin > 0) notes += $", late {lateMin} min";
            if (earlyMin > 0) notes += $", left early {earlyMin} min";
            if (ot > 0) notes += $", overtime {ot:0.##} h";

            days.Add(new AttendanceDay(d, kind, first, last, list.Count, hours, lateMin, ot,
                isHalf ? 0.5m : 0, notes, earlyMin));
        }

        // A negative LatesPerDayCut is treated as zero.
        return new AttendanceSummary(days, Math.Max(0, o.LatesPerDayCut));
    }

    // anything closer than this is one tap read twice, not a break
    static readonly TimeSpan SamePunch = TimeSpan.FromMinutes(5);

    static decimal Hours(IReadOnlyList<DateTime> punches, AttendancePunchRule rule, AttendanceOptions o)
    {
        if (punches.Count < 2) return 0;

        // In pair mode an odd trailing punch is ignored: 09-13 and 14-18 give 8 h. Otherwise the
        // first-to-last span is used.
        double h = rule == AttendancePunchRule.Pairs
            ? Enumerable.Range(0, punches.Count / 2).Sum(i => (punches[2 * i + 1] - punches[2 * i]).TotalHours)
            : (punches[^1] - punches[0]).TotalHours;

        decimal hours = (decimal)h;
        decimal brk = (decimal)o.BreakMinutes / 60m;
        // Pairs already leave out break gaps. The break is only taken off a span longer than the
        // break.
        if (rule != AttendancePunchRule.Pairs && brk > 0 && hours > brk) hours -= brk;
        return Math.Round(hours, 2);
    }

    /// <summary>
    /// Once the threshold is met, all extra hours count, not just the part above it. The threshold
    /// is never below one minute.
    /// </summary>
    static decimal Overtime(decimal extraHours, AttendanceOptions o) =>
        extraHours > 0 && extraHours * 60 >= Math.Max(1, o.OvertimeAfterMinutes)
            ? Math.Round(extraHours, 2)
            : 0;

    /// <summary>overtime hours -> money, from the salary the month is really worked on</summary>
    public static decimal OvertimePay(decimal monthlyPay, DateTime month, decimal hours, AttendanceOptions o)
    {
        if (hours <= 0 || monthlyPay <= 0 || o.WorkHours <= 0) return 0;
        // The rate uses calendar days: 31,000 over 31 days at 8 h is 125 per hour, so 2 h at rate
        // 1.5 pays 375.
        var hourly = monthlyPay / DateTime.DaysInMonth(month.Year, month.Month) / o.WorkHours;
        return Math.Round(hourly * hours * o.OvertimeRate, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// A comparison key for a machine id.
    /// </summary>
    public static string Key(string? id)
    {
        var s = (id ?? "").Trim();
        // "065" and "65" are one machine; "A01" is not what the machine means by 01
        if (s.Length > 0 && s.All(char.IsAsciiDigit)) s = s.TrimStart('0') is { Length: > 0 } t ? t : "0";
        return s.ToUpperInvariant();
    }

    /// <summary>
    /// For each saved employee, the machine id to pull -- and HOW it is linked. In this order,
    /// NEVER a guess:
    /// <list type="number">
    /// <item>the machine no. typed in by hand;</item>
    /// <item>an Employee Code made of digits only;</item>
    /// <item>the digits at the end of the Employee Code ("EX11501" -> 11501), when no other
    ///     employee's code ends in the same number;</item>
    /// <item>the Employee Code as it stands.</item>
    /// </list>
    /// A machine no. already given to one employee is never handed to another.
    /// </summary>
    public static Dictionary<Guid, (string MachineUserId, string MatchedBy)> MachineIds(
        IReadOnlyList<(Guid Id, string? EmployeeCode, string? PayrollKey)> employees)
    {
        var result = new Dictionary<Guid, (string MachineUserId, string MatchedBy)>();

        foreach (var e in employees.Where(e => !string.IsNullOrWhiteSpace(e.PayrollKey)))
            result[e.Id] = (e.PayrollKey!.Trim(), "typed");

        // a machine no. that is already a saved employee's must not be handed to somebody else
        var taken = result.Values.Select(v => Key(v.MachineUserId)).ToHashSet();

        foreach (var e in employees.Where(e => !result.ContainsKey(e.Id)
                                               && e.EmployeeCode?.Trim() is { Length: > 0 } c
                                               && c.All(char.IsAsciiDigit)))
        {
            // An employee whose code is already taken is left unlinked; later steps reject the
            // same key.
            if (taken.Add(Key(e.EmployeeCode)))
                result[e.Id] = (e.EmployeeCode!.Trim(), "code");
        }

        // The trailing digit run of the code is a card, but only when it points at one employee.
        var endings = employees.Where(e => !result.ContainsKey(e.Id))
            .Select(e => (e.Id, Suffix: new string([.. (e.EmployeeCode ?? "").Trim().Reverse().TakeWhile(char.IsAsciiDigit).Reverse()])))
            .Where(x => x.Suffix.Length > 0)
            .ToList();
        // An ending shared by two employees links neither of them here. The stored code is the
        // normalised key.
        foreach (var g in endings.GroupBy(x => Key(x.Suffix)).Where(g => g.Count() == 1 && !taken.Contains(g.Key)))
        {
            result[g.First().Id] = (g.Key, "end of code");
            taken.Add(g.Key);
        }

        foreach (var e in employees.Where(e => !result.ContainsKey(e.Id) && !string.IsNullOrWhiteSpace(e.EmployeeCode)))
        {
            var k = Key(e.EmployeeCode);
            if (taken.Add(k)) // never hand the same machine to two employees
                result[e.Id] = (e.EmployeeCode!.Trim(), "code");
        }
        return result;
    }
}
