using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Payroll;
using Lornelor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Attendance;

// The attendance month for the current company: the active workers and their
// days (bounded to the month plus its cycle edges), plus the firm's rules and clock.
public sealed class GetAttendanceQueryHandler
    : IRequestHandler<GetAttendanceQuery, Result<AttendanceMonthDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly IDateTimeProvider _clock;

    public GetAttendanceQueryHandler(IApplicationDbContext db, IDateTimeProvider clock)
    {
        _db = db;
        _clock = clock;
    }

    public async Task<Result<AttendanceMonthDto>> Handle(
        GetAttendanceQuery request, CancellationToken ct)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<AttendanceMonthDto>();

        // This drops the day and time, so the month always starts on its 1st.
        var month = new DateTime(request.Month.Year, request.Month.Month, 1);
        var options = (await CompanyOptions.LoadAsync(_db, companyId, ct)).Attendance;

        // The employees in scope, in a stable order. The matching to machine ids
        // runs in memory and the punches load separately, gathered by machine id.
        var employees = await _db.Employees
            .AsNoTracking()
            .Where(e => e.CompanyId == companyId && !e.IsDeleted && e.IsActive)
            .OrderBy(e => e.Code)
            .ToListAsync(ct);

        var ids = AttendanceCalculator.MachineIds(employees
            .Select(e => (e.Id, e.Code, e.AttendanceId))
            .ToList());

        // Only days inside the month, plus what their cycle rows may reach over.
        var from = month.AddDays(-1);
        // The upper bound is exclusive, so the window runs from the last day of the previous month
        // up to two days past it. For March that is 28 or 29 February up to, but not including, 3
        // April.
        var to = month.AddMonths(1).AddDays(2);

        var punches = await _db.AttendancePunches
            .AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted &&
                        p.PunchTime >= from && p.PunchTime < to)
            .Select(p => new { p.MachineUserId, p.PunchTime })
            .ToListAsync(ct);

        // Grouping by the normalized key joins punches whose raw IDs differ only in form. Rows
        // look them up through the same key.
        var byKey = punches
            .GroupBy(p => AttendanceCalculator.Key(p.MachineUserId))
            .ToDictionary(g => g.Key, g => g.Select(p => p.PunchTime).ToList());

        // Today is taken from the clock's local time.
        var today = _clock.LocalNow.Date;

        // Leave in the month, by worker and day. A firm with leave off reads
        // nothing and books nothing.
        var company = await CompanyOptions.LoadAsync(_db, companyId, ct);
        // The leave range is the whole calendar month, first to last day. When leave is off, the
        // empty map gives each row null.
        var leave = company.Features.Leave
            ? await LeaveBook.DaysAsync(
                _db, companyId, company.Payroll.Leave, options, month,
                month.AddMonths(1).AddDays(-1), ct)
            : new Dictionary<Guid, Dictionary<DateTime, (string Type, bool Half)>>();

        var employeeDtos = employees
            .Select(e => new AttendanceRowDto(
                e.Id,
                e.Code,
                e.Name,
                e.AttendanceId,
                ids.TryGetValue(e.Id, out var match) ? match.MachineUserId : null,
                ids.TryGetValue(e.Id, out match) ? match.MatchedBy : null,
                e.BasicSalary + e.MonthlyAllowances,
                AttendanceCalculator.Work(month,
                    ids.TryGetValue(e.Id, out var matched)
                        ? byKey.GetValueOrDefault(AttendanceCalculator.Key(matched.MachineUserId))
                          ?? []
                        : [], options, e.JoinedOn, today,
                    options.RuleFor(e.Id),
                    leave.GetValueOrDefault(e.Id))))
            .ToList();

        // All punches whose work day falls in the month.
        var inMonth = punches.Count(p =>
            AttendanceCalculator.WorkDay(p.PunchTime, options).Year == month.Year
            && AttendanceCalculator.WorkDay(p.PunchTime, options).Month == month.Month);

        // The punches the screen never shows: recorded in the month, but matching
        // no working worker, and nobody's to ignore or to name.
        var known = new HashSet<string>(ids.Values.Select(v => AttendanceCalculator.Key(v.MachineUserId)));
        // Ignored IDs count as known, so they never appear as unmatched.
        known.UnionWith((options.IgnoredMachineIds ?? []).Select(AttendanceCalculator.Key));

        // When directory names collide after normalization, the first entry wins.
        var people = (options.MachinePeople ?? new Dictionary<string, string>())
            .GroupBy(p => AttendanceCalculator.Key(p.Key))
            .ToDictionary(g => g.Key, g => g.First());

        // The filter uses the work day rather than the calendar date, so edge-day punches count
        // only when their work day lands in the month. The shown ID is the first punch's raw ID,
        // trimmed.
        var unmatched = punches
            .Where(p => AttendanceCalculator.WorkDay(p.PunchTime, options).Year == month.Year
                     && AttendanceCalculator.WorkDay(p.PunchTime, options).Month == month.Month)
            .Where(p => !known.Contains(AttendanceCalculator.Key(p.MachineUserId)))
            .GroupBy(p => AttendanceCalculator.Key(p.MachineUserId))
            .Select(g => new UnmatchedMachineId(
                g.First().MachineUserId.Trim(),
                g.Count(),
                people.TryGetValue(g.Key, out var p) ? p.Value : null))
            .ToList();

        // People named in the directory who never punched either.
        var listed = new HashSet<string>(unmatched.Select(u => AttendanceCalculator.Key(u.MachineId)));
        // Directory people with no punches get a count of 0. Checking against listed keeps them
        // from appearing twice.
        unmatched.AddRange(people
            .Where(p => !known.Contains(p.Key) && !listed.Contains(p.Key))
            .Select(p => new UnmatchedMachineId(p.Value.Key.Trim(), 0, p.Value.Value)));

        // Shorter IDs sort first, so numeric IDs come out in numeric order: "9" before "10".
        unmatched = unmatched.OrderBy(u => u.MachineId.Length).ThenBy(u => u.MachineId).ToList();

        // When this firm's machine was last synced, if it ever was.
        var lastSync = await _db.AttendancePunches
            .AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted)
            .OrderByDescending(p => p.PunchTime)
            .Select(p => (DateTime?)p.PunchTime)
            .FirstOrDefaultAsync(ct);

        return Result.Success(new AttendanceMonthDto(
            month, options, employeeDtos, unmatched, inMonth, lastSync));
    }
}
