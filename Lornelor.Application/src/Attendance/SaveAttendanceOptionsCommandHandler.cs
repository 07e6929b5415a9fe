/*
 * Validates and stores one company's attendance settings as a MediatR request handler. Handle
 * checks the caller's permission and the tenant company, rejects out-of-range machine, shift,
 * grace, half-day, overtime, break and weekly-off values, then validates each named shift and
 * gives new ones an id. It then loads the company row and refuses the save if a stored employee
 * rule points at a shift missing from the submitted list. Finally it merges the new options into
 * the stored settings, keeping machine people, ignored machine ids and employee rules from the
 * stored copy, and saves them under the current user.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Attendance;

/// <summary>
/// Save the per-company attendance settings (machine address and key,
/// shift timings, grace period and named shifts).
/// </summary>
public sealed record SaveAttendanceOptionsCommand(AttendanceOptions Options) : IRequest<Result>;

/// <inheritdoc cref="SaveAttendanceOptionsCommand"/>
public sealed class SaveAttendanceOptionsCommandHandler
    : IRequestHandler<SaveAttendanceOptionsCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public SaveAttendanceOptionsCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Each check returns at the first failure with a message for the user, so nothing is written
    /// unless all of them pass; permission and tenant are checked before any database access.
    /// </summary>
    public async Task<Result> Handle(SaveAttendanceOptionsCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(_currentUser, "CanManageCompany", "change attendance settings") is { } denied)
            return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        var o = request.Options;
        if (o.MachinePort is < 1 or > 65535)
            return Result.Failure("The machine's port is a number from 1 to 65535 (usually 4370).");
        // A null MachineKey passes here, because a lifted comparison with null is false.
        if (o.MachinePassword < 0 || o.MachineKey?.Length > 32)
            return Result.Failure("The machine's password (Comm Key) is up to 32 characters; 0 when none is set.");
        // Both times must lie from 00:00 up to just before 24:00 and must differ; an end earlier
        // than the start still passes these checks.
        if (o.ShiftStart < TimeSpan.Zero || o.ShiftStart >= TimeSpan.FromDays(1) ||
            o.ShiftEnd < TimeSpan.Zero || o.ShiftEnd >= TimeSpan.FromDays(1) ||
            o.ShiftStart == o.ShiftEnd)
            return Result.Failure("Enter the shift's start and end times (like 09:00 and 18:00).");
        if (o.GraceMinutes is < 0 or > 240)
            return Result.Failure("Late after: 0 to 240 minutes.");
        if (o.HalfDayBelowHours < 0 || o.HalfDayBelowHours > o.ShiftHours)
            return Result.Failure("Half day below: from 0 up to the shift's hours.");
        if (o.LatesPerDayCut is < 0 or > 31)
            return Result.Failure("Lates per day's pay cut: 0 (off) to 31.");
        if (o.OvertimeAfterMinutes is < 0 or > 600 || o.OvertimeRate is < 0 or > 5)
            return Result.Failure("Overtime: from 0 to 600 minutes, at up to 5 times the hourly pay.");
        // Duplicates don't count toward seven, and a null list passes here and later defaults to
        // Sunday.
        if (o.WeeklyOff?.Distinct().Count() == 7)
            return Result.Failure("Every day can't be a day off.");
        // The break is turned into decimal hours: a 9-hour shift allows a 60-minute break (1 < 9),
        // but a 540-minute break gives 9 >= 9 and fails.
        if (o.EarlyLeaveMinutes is > 240 or < 0 || o.BreakMinutes < 0 || o.BreakMinutes / 60m >= o.ShiftHours)
            return Result.Failure("Left early after: 0 to 240 minutes (blank: not marked); the break must be shorter than the shift.");

        var companyId_ = companyId; // captured into the lambda below
        // Shifts are named blocks: a shift a rule still points at can't be deleted.
        var shifts = new List<AttendanceShift>();
        // A null Shifts list is treated as empty, and an empty result is stored as null below.
        foreach (var s in o.Shifts ?? new())
        {
            var name = s.Name.Trim();
            if (name.Length == 0) return Result.Failure("Give every shift a name (like Night or Evening).");
            if (name.Length > 40) return Result.Failure($"Shift \"{name}\": the name can be up to 40 letters.");
            if (name.Equals("General", StringComparison.OrdinalIgnoreCase))
                return Result.Failure("General is the default shift already; give this one another name.");
            // Names are already trimmed, so " night" and "Night" count as the same shift.
            if (shifts.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                return Result.Failure($"There are two shifts called \"{name}\".");
            // This throwaway options object exists only to get ShiftHours for this shift's own
            // start, end and break.
            var one = new AttendanceOptions
            {
                ShiftStart = s.Start, ShiftEnd = s.End, BreakMinutes = s.BreakMinutes
            };
            if (s.Start < TimeSpan.Zero || s.Start >= TimeSpan.FromDays(1) ||
                s.End < TimeSpan.Zero || s.End >= TimeSpan.FromDays(1) || s.Start == s.End)
                return Result.Failure($"Shift \"{name}\": enter its start and end times (like 10:00 PM and 6:00 AM).");
            if (s.GraceMinutes is < 0 or > 240 || s.EarlyLeaveMinutes is > 240 or < 0)
                return Result.Failure($"Shift \"{name}\": late after and left early after are 0 to 240 minutes.");
            if (s.BreakMinutes < 0 || s.BreakMinutes / 60m >= one.ShiftHours)
                return Result.Failure($"Shift \"{name}\": the break must be shorter than the shift.");
            if (s.HalfDayBelowHours < 0 || s.HalfDayBelowHours > one.ShiftHours)
                return Result.Failure($"Shift \"{name}\": half day below is from 0 up to the shift's hours.");
            if (s.WeeklyOff is { } od && od.Distinct().Count() == 7)
                return Result.Failure($"Shift \"{name}\": every day can't be a day off.");
            // Every field not listed here is kept from the submitted shift; an empty id gets a
            // fresh Guid, and a non-null WeeklyOff is deduplicated and sorted.
            shifts.Add(s with
            {
                Name = name,
                Id = s.Id == Guid.Empty ? Guid.NewGuid() : s.Id,
                WeeklyOff = s.WeeklyOff?.Distinct().OrderBy(d => d).ToList()
            });
        }
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == companyId_, ct);
        if (company is null) return Result.Failure("No active company.");

        // The stored settings are parsed so that the sections this page doesn't edit survive the
        // save.
        var previous = CompanyOptions.Parse(company.SettingsJson);
        // A shift that an employee rule still points at may not be deleted off the page.
        var stranded = (previous.Attendance.EmployeeRules ?? new()).Where(
            r => r.Value.ShiftId is { } id && shifts.All(s => s.Id != id)).ToList();
        // The message names only the first stranded rule's shift, looked up in the stored
        // settings, but counts every stranded rule.
        if (stranded.Count > 0)
        {
            var firstName = previous.Attendance.ShiftById(stranded[0].Value.ShiftId)?.Name ?? "a shift";
            return Result.Failure(
                $"The shift \"{firstName}\" is given to {stranded.Count} employee(s). Give them another shift under their special rules first.");
        }

        // MachinePassword follows the key. A key of "1234" gives 1234, and a key that isn't a
        // non-negative integer gives 0. With no key, the submitted password is kept. Holidays are
        // cut to their dates, deduplicated and sorted.
        var attendance = o with
        {
            MachineAddress = string.IsNullOrWhiteSpace(o.MachineAddress) ? null : o.MachineAddress.Trim(),
            MachineKey = string.IsNullOrEmpty(o.MachineKey) ? null : o.MachineKey,
            MachinePassword = int.TryParse(o.MachineKey?.Trim(), out var pin) && pin >= 0
                ? pin
                : o.MachineKey is null ? o.MachinePassword : 0,
            WeeklyOff = (o.WeeklyOff ?? [DayOfWeek.Sunday]).Distinct().OrderBy(d => d).ToList(),
            Holidays = o.Holidays?.Select(h => h.Date).Distinct().OrderBy(h => h).ToList(),
            MachinePeople = previous.Attendance.MachinePeople,
            IgnoredMachineIds = previous.Attendance.IgnoredMachineIds,
            Shifts = shifts.Count == 0 ? null : shifts,
            EmployeeRules = previous.Attendance.EmployeeRules
        };
        // The user's id is preferred for the audit value, with the username as fallback.
        var user = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // Only the Attendance section is replaced; all other parts of the previous settings are
        // written back unchanged.
        company.SetSettings((previous with { Attendance = attendance }).ToJson(), user);
        await _db.SaveChangesAsync(user, ct);
        return Result.Success();
    }
}
