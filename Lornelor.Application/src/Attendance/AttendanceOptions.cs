using System.Text.Json.Serialization;

namespace Lornelor.Application.Features.Attendance;

/// <summary>
/// How the ATTD-39 / Timetec ZKTeco reader is reached and how attendance is judged.
/// A plain <b>record</b>.
/// </summary>
public sealed record AttendanceOptions
{
    // ── Machine (ATTD-39 / Timetec ZKTeco reader) ─────────────────────────
    /// <summary>Machine IP address, e.g. <c>192.168.1.201</c>.</summary>
    public string? MachineAddress { get; init; }

    /// <summary>Machine TCP port. ZKTeco standard is <c>4370</c>.</summary>
    public int MachinePort { get; init; } = 4370;

    /// <summary>The ZKTeco communication password ("Comm Key" in Timetec software) — a
    /// number set on the reader. <b>Default <c>0</c></b>: a fresh device normally
    /// has no password.</summary>
    public int MachinePassword { get; init; }

    /// <summary>The communication password <b>as written</b> — keeps leading zeros. Empty when no
    /// password is set.</summary>
    public string? MachineKey { get; init; }

    /// <summary>
    /// The written key takes precedence so leading zeros survive: a key of "0042" is sent as typed,
    /// while the number 42 would lose its zeros. The number is used only when no key is set.
    /// </summary>
    [JsonIgnore] public string MachinePasswordText => MachineKey ?? MachinePassword.ToString();

    /// <summary>Name &amp; department per punch-machine ID. The same person may be listed as
    /// <c>08</c> in one place and reported as <b>8</b> by the reader.
    /// <see cref="EmployeeAttendanceRule.MachineId"/> takes precedence.</summary>
    public Dictionary<string, string>? MachinePeople { get; init; }

    /// <summary>Machine IDs that are not human staff and are ignored.</summary>
    public List<string>? IgnoredMachineIds { get; init; }

    /// <summary>Whether <paramref name="machineId"/> is one of the ignored IDs, each side compared
    /// through <see cref="AttendanceCalculator.Key"/>.</summary>
    public bool IsIgnored(string machineId)
    {
        // Read once into a local, so the null check and the search see the same list.
        var ids = IgnoredMachineIds;
        // With no ignored IDs, every machine ID counts, and Key is never called.
        if (ids is null || ids.Count == 0) return false;
        // Both sides go through the same Key, so the stored ID and the reported ID are compared in
        // one form rather than as raw text.
        return ids.Any(i => AttendanceCalculator.Key(i) == AttendanceCalculator.Key(machineId));
    }

    // ── Default working times ─────────────────────────────────────────────
    /// <summary>Start of the day's shift (24-hour). Default 09:00 — 9:00 AM.</summary>
    public TimeSpan ShiftStart { get; init; } = new(9, 0, 0);
    /// <summary>End of the day's shift. Default 18:00 — 6:00 PM.</summary>
    public TimeSpan ShiftEnd { get; init; } = new(18, 0, 0);
    /// <summary>Lateness allowed before a day counts as late. Default 15.</summary>
    public int GraceMinutes { get; init; } = 15;
    /// <summary>Leaving earlier than <b>this many minutes before the shift end</b> is "Departure".
    /// <b>Empty</b> means not in force.</summary>
    public int? EarlyLeaveMinutes { get; init; } = null;
    /// <summary>Paid break inside the shift, removed before the hours are counted.</summary>
    public int BreakMinutes { get; init; } = 0;

    /// <summary>Shifts that can be attached to employees and work orders.</summary>
    public List<AttendanceShift>? Shifts { get; init; }

    /// <summary>Per-employee overrides, keyed by the employee ID. Null/empty means defaults.</summary>
    public Dictionary<Guid, EmployeeAttendanceRule>? EmployeeRules { get; init; }

    /// <summary>Hours worked below this means half a day. Default 4.</summary>
    public decimal HalfDayBelowHours { get; init; } = 4m;

    /// <summary>Days off in a week. Null means Sunday only.</summary>
    public List<DayOfWeek>? WeeklyOff { get; init; }

    /// <summary>Date-only public/company holidays. Listed days are off automatically.</summary>
    public List<DateTime>? Holidays { get; init; }
    /// <summary>Every this many Lates count as an extra day. "3 late = 1 day" → 3. 0 = off.</summary>
    public int LatesPerDayCut { get; init; }

    /// <summary>True to pay for shift-end stay-late working. Default off.</summary>
    public bool PayOvertime { get; init; } = false;
    /// <summary>Minutes after shift end before overtime starts. Default 30. Only used when PayOvertime.</summary>
    public int OvertimeAfterMinutes { get; init; } = 30;
    /// <summary>Hourly multiplier for overtime. Default 2 (double). Only used when PayOvertime.</summary>
    public decimal OvertimeRate { get; init; } = 2m;

    /// <summary>The weekly days off; Sunday when none are set.</summary>
    [JsonIgnore] public IReadOnlyList<DayOfWeek> OffDays => WeeklyOff ?? [DayOfWeek.Sunday];

    /// <summary>Hours between the shift start and end — the shift, <b>not</b> the shift
    /// <i>less the break</i>. An end at or before the start counts past midnight.</summary>
    [JsonIgnore] public decimal ShiftHours
    {
        // A night shift wraps past midnight: 22:00 to 06:00 gives -16 h, plus 24 h, which is 8 h.
        // Equal start and end count as a full 24 h.
        get { var s = ShiftEnd - ShiftStart; if (s <= TimeSpan.Zero) s += TimeSpan.FromDays(1); return Math.Round((decimal)s.TotalHours, 2); }
    }

    /// <summary>The paid span of a full day — <see cref="ShiftHours"/> less the paid break.
    /// Floored at half an hour so a mis-set break can't zero every day's pay.</summary>
    [JsonIgnore] public decimal WorkHours => Math.Max(0.5m, ShiftHours - Math.Round((decimal)BreakMinutes / 60m, 2));

    /// <summary>The shift with this id, or null when there is none.</summary>
    public AttendanceShift? ShiftById(Guid? id)
        => id is { } i ? Shifts?.FirstOrDefault(s => s.Id == i) : null;

    /// <summary>An employee's rule, or null when none is set.</summary>
    public EmployeeAttendanceRule? RuleFor(Guid employeeId)
        => EmployeeRules?.GetValueOrDefault(employeeId);

    /// <summary>The options to judge one employee by — the company defaults with that employee's
    /// shift and overrides laid over them. Works for a person with no rule too.</summary>
    public AttendanceOptions For(EmployeeAttendanceRule? rule)
    {
        // With no rule, this same instance comes back and no copy is made.
        if (rule is null) return this;
        // A missing or unknown ShiftId yields no shift, so the company times stay in force.
        var shift = ShiftById(rule.ShiftId);                     // optional per-employee shift
        var o = this;
        // The shift replaces every one of these fields. A shift with no early-leave limit clears
        // the company's limit. Overtime settings are never changed here.
        if (shift is not null)
            o = o with { ShiftStart = shift.Start, ShiftEnd = shift.End, GraceMinutes = shift.GraceMinutes,
                         EarlyLeaveMinutes = shift.EarlyLeaveMinutes, BreakMinutes = shift.BreakMinutes,
                         HalfDayBelowHours = shift.HalfDayBelowHours, WeeklyOff = shift.WeeklyOff ?? o.WeeklyOff };
        // Employee overrides are applied after the shift, so an employee's own grace beats the
        // shift's.
        if (rule.GraceMinutes is { } g) o = o with { GraceMinutes = g };
        // Applied after the shift as well. An empty list means no days off at all, since only null
        // falls back to Sunday.
        if (rule.WeeklyOff is { } w) o = o with { WeeklyOff = w };
        // Each `with` makes a new copy, so the company options are never altered.
        return o;
    }

    /// <summary>How early in the morning before the shift that counts as coming in — four hours
    /// before the shift start.</summary>
    [JsonIgnore] public TimeSpan DayBegins => ShiftStart - TimeSpan.FromHours(4);

    /// <summary>True when there's an address to reach the machine.</summary>
    [JsonIgnore] public bool HasMachine => !string.IsNullOrWhiteSpace(MachineAddress);
}
