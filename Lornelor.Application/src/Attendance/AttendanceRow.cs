
namespace Lornelor.Application.Features.Attendance;

/// <summary>One projected attendance record.</summary>
public sealed record AttendanceRowDto(Guid EmployeeId, string Code, string Name, string AttendanceId,
    string MachineId, string? MatchedBy, decimal MonthlyPay, AttendanceSummary Summary);

/// <summary>A machine id with punches that named no employee. <paramref name="Name"/>
/// is the machine's own name for that id, when its uploads carried one.</summary>
public sealed record UnmatchedMachineId(string MachineId, int Punches, string? Name = null);

/// <summary>A new workforce member to create from a machine's records.</summary>
public sealed record NewMachineEmployee(
    string MachineId, string Name, decimal BasicSalary = 0, string? Designation = null);

/// <summary>The assembled attendance month.</summary>
public sealed record AttendanceMonthDto(DateTime Month, AttendanceOptions Options,
    IReadOnlyList<AttendanceRowDto> Rows, IReadOnlyList<UnmatchedMachineId> Unmatched,
    int MonthPunches, DateTime? LastPunch);
