using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Attendance;

/// <summary>
/// Attendance reads return a result so expected invalid input does not
/// surface as thrown exceptions.
/// </summary>
public sealed record GetAttendanceQuery(DateTime Month) : IRequest<Result<AttendanceMonthDto>>;
