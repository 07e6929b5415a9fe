/*
 * Holds one day's attendance result; IsLate and LeftEarly are true only when their minute counts
 * are positive.
 */
namespace Lornelor.Application.Features.Attendance;

public sealed record AttendanceDay(
    DateTime Date,
    AttendanceDayKind Kind,
    DateTime? In,
    DateTime? Out,
    int Punches,
    decimal Hours,
    int LateMinutes,
    decimal OvertimeHours,
    decimal Absent,
    string Status,
    int EarlyMinutes = 0)
{
    public bool IsLate => LateMinutes > 0;
    public bool LeftEarly => EarlyMinutes > 0;
}
