/*
 * Immutable records carrying attendance data: punch counts with an optional date range,
 * per-employee pay inputs, and applied-pay results.
 */
using System;
using System.Collections.Generic;

namespace Lornelor.Application.Features.Attendance;

/// <summary>
/// From and To are nullable, so a result may carry no date range.
/// </summary>
public sealed record PunchesSaved(int Added, int AlreadyThere, DateTime? From, DateTime? To);
public sealed record AttendancePayInput(Guid EmployeeId, decimal UnpaidDays, decimal OvertimeHours);
public sealed record AttendanceApplied(int Updated, IReadOnlyList<string> NotOnPayroll, decimal OvertimePay);
