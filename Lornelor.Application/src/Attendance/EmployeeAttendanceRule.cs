using System.Text.Json.Serialization;

namespace Lornelor.Application.Features.Attendance;

/// <summary>The attendance rule configured per employee.
/// A null <see cref="ShiftId" /> leaves the employee's shift unset; <see cref="Punches" /> is the punch-shape override (<see cref="AttendancePunchRule.FirstAndLast" /> when not changed).
/// A null <see cref="GraceMinutes" /> leaves the grace period unset. <see cref="WeeklyOff" /> lists the employee's week-off days (null when none are set).</summary>
public sealed record EmployeeAttendanceRule
{
	public Guid? ShiftId { get; init; }

	public AttendancePunchRule Punches { get; init; }

	public bool NoLate { get; init; }

	public bool NoEarlyLeave { get; init; }

	public bool NoOvertime { get; init; }

	public bool Exempt { get; init; }

	public int? GraceMinutes { get; init; }

	public List<DayOfWeek>? WeeklyOff { get; init; }

	/// <summary>
	/// Derived from the other properties, so it is not written to JSON. Only a null WeeklyOff
	/// counts as unset: an empty list still makes the rule non-plain.
	/// </summary>
	[JsonIgnore]
	public bool IsPlain => ShiftId == null && Punches == AttendancePunchRule.FirstAndLast && !NoLate && !NoEarlyLeave && !NoOvertime && !Exempt && GraceMinutes == null && WeeklyOff == null;
}
