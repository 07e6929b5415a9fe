using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Attendance;

/// <summary>
/// Writes attendance lines onto a payroll run.
/// </summary>
public sealed record ApplyAttendanceToPayrollCommand(
    Guid RunId,
    IReadOnlyList<AttendancePayInput> Lines) : IRequest<Result<AttendanceApplied>>;
