/*
 * Rule for reading a day's punches: FirstAndLast, Pairs or OnePunch.
 */
namespace Lornelor.Application.Features.Attendance;

public enum AttendancePunchRule { FirstAndLast, Pairs, OnePunch }
