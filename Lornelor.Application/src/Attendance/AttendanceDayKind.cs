/*
 * Classifies each calendar day for attendance as working, weekly off, holiday or not counted.
 */
namespace Lornelor.Application.Features.Attendance;

public enum AttendanceDayKind
{
    Working,
    WeeklyOff,
    Holiday,
    NotCounted,
}
