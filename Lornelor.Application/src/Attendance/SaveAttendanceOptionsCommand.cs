using MediatR;

using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Attendance;

/// <summary>
/// Saves how attendance is worked out.
/// </summary>
public sealed record SaveAttendanceOptionsCommand(AttendanceOptions Options) : IRequest<Result>;
