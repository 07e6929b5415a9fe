namespace Lornelor.Application.Features.Attendance;

public sealed record AttendanceSummary(IReadOnlyList<AttendanceDay> Days, int LatesPerDayCut)
{
    public int WorkingDays   => Days.Count(d => d.Kind == AttendanceDayKind.Working);
    public decimal PresentDays => Days.Where(d => d.Kind == AttendanceDayKind.Working).Sum(d => 1m - d.Absent);
    // A whole absent working day. Days whose Status contains " leave"
    // are tallied separately in LeaveDays.
    public int AbsentDays    => Days.Count(d => d.Kind == AttendanceDayKind.Working && d.Absent == 1m && !d.Status.Contains(" leave"));
    /// <summary>
    /// Needs zero punches, so a leave day with punches appears in neither count.
    /// </summary>
    public int LeaveDays     => Days.Count(d => d.Kind == AttendanceDayKind.Working && d.Punches == 0 && d.Status.Contains(" leave"));
    public int HalfDays      => Days.Count(d => d.Kind == AttendanceDayKind.Working && d.Absent is > 0m and < 1m);
    public int Lates         => Days.Count(d => d.IsLate);
    public int LateMinutes   => Days.Sum(d => d.LateMinutes);
    public int EarlyLeaves   => Days.Count(d => d.LeftEarly);
    /// <summary>
    /// Single-punch days of any Kind count unless Status starts with "Present".
    /// </summary>
    public int MissingPunches=> Days.Count(d => d.Punches == 1 && !d.Status.StartsWith("Present"));
    public int PunchCount    => Days.Sum(d => d.Punches);
    public decimal OvertimeHours => Days.Sum(d => d.OvertimeHours);

    /// <summary>Whole absent-days incurred: one for every <see cref="LatesPerDayCut"/> days
    /// that were late or left early. 0 when LatesPerDayCut is 0 or less.</summary>
    public int LateCutDays => LatesPerDayCut > 0
        ? Days.Count(d => d.IsLate || d.LeftEarly) / LatesPerDayCut
        : 0;

    /// <summary>
    /// Fractional absences count too: with LatesPerDayCut 3, one half day, one full absence and
    /// seven late-or-early days give 0.5 + 1 + 2 = 3.5.
    /// </summary>
    public decimal UnpaidDays => Days.Where(d => d.Kind == AttendanceDayKind.Working).Sum(d => d.Absent) + LateCutDays;
}
