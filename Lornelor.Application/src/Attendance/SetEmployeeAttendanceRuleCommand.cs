using MediatR;
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Attendance;

/// <summary>
/// Give an employee their own attendance rule.
/// </summary>
public sealed record SetEmployeeAttendanceRuleCommand(Guid EmployeeId, EmployeeAttendanceRule Rule)
    : IRequest<Result>;
