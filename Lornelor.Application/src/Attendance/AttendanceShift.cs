using System.Text.Json.Serialization;

namespace Lornelor.Application.Features.Attendance;

/// <summary>
/// A working shift the company can schedule people onto. Each shift carries its
/// own times, grace period, early-leave threshold, break, what counts as a half day,
/// and which days off apply while it's worked. Stored inside the attendance options.
/// </summary>
public sealed record AttendanceShift
{
    /// <summary>
    /// A new Guid is made whenever a shift is constructed. A stored shift without an Id would get a
    /// different one on each load, and rules pointing at it by ShiftId would not find it.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Shifts are looked up only by Id, never by Name, so names need not be unique.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Shift start (24-hour). Default 09:00.</summary>
    public TimeSpan Start { get; init; } = new(9, 0, 0);
    /// <summary>Shift end. Default 18:00.</summary>
    public TimeSpan End { get; init; } = new(18, 0, 0);

    /// <summary>Minutes past the start before a day counts as Late. Default 15.</summary>
    public int GraceMinutes { get; init; } = 15;
    /// <summary>Minutes before the end that counts as leaving early. <b>Empty</b> means not in
    /// force.</summary>
    public int? EarlyLeaveMinutes { get; init; } = null;
    /// <summary>Paid break inside the shift, removed before the hours are counted.</summary>
    public int BreakMinutes { get; init; } = 0;

    /// <summary>Hours worked below this count as half a day. Default 4.</summary>
    public decimal HalfDayBelowHours { get; init; } = 4m;

    /// <summary>Which days are off while this shift is worked. Null keeps the company's days off.</summary>
    public List<DayOfWeek>? WeeklyOff { get; init; }

    /// <summary>The shift's two times as printed on reports — `9:00 AM – 6:00 PM`. Culture-invariant,
    /// so the digits never follow the operator's locale.</summary>
    [JsonIgnore]
    public string Times => $"{Clock(Start)} – {Clock(End)}";

    /// <summary>A shift's time of day as `9:00 AM`, never in the current thread's locale.</summary>
    private static string Clock(TimeSpan t) => DateTime.Today.Add(t).ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
}
