/*
 * Immutable MediatR request carrying an employee's leave entry, including its kind, date range,
 * optional day count and notes, answered with a Guid wrapped in Result.
 */
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

public sealed record RecordLeaveCommand(
    Guid EmployeeId,
    Guid LeaveTypeId,
    LeaveEntryKind Kind,
    DateTime FromDate,
    DateTime ToDate,
    decimal? Days,
    string? Notes) : IRequest<Result<Guid>>;
