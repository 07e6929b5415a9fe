/*
 * Stores attendance punches pulled from a fingerprint machine and records the names of the
 * machine's users in the company settings. The handler first checks the CanManageCompany
 * permission and then the tenant company. It drops punches from ignored machine ids unless an
 * active employee owns that id. It passes the rest, with the source tag, device id and acting
 * user, to AttendanceStore.SaveAsync. When people are supplied, it rewrites the MachinePeople map
 * and saves the company a second time.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Attendance;

/// <summary>
/// يحفظ بصمات سُحبت من جهاز البصمة في الخادم، ويحفظ أسماء مستخدمي الجهاز في إعدادات الشركة.
/// </summary>
/// <param name="Punches">البصمات كما قرأتها الآلة.</param>
/// <param name="Source">وسم المصدر، يُمرَّر إلى AttendanceStore.SaveAsync.</param>
/// <param name="People">أرقام مستخدمي الجهاز وأسماؤهم.</param>
public sealed record SaveAttendancePunchesCommand(
    IReadOnlyList<MachinePunch> Punches,
    string Source,
    IReadOnlyList<MachineUser>? People = null) : IRequest<Result<PunchesSaved>>;

public sealed class SaveAttendancePunchesCommandHandler
    : IRequestHandler<SaveAttendancePunchesCommand, Result<PunchesSaved>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public SaveAttendancePunchesCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser,
        IDeviceService device)
    {
        _db = db;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result<PunchesSaved>> Handle(SaveAttendancePunchesCommand request, CancellationToken ct)
    {
        // The permission check runs before the tenant lookup, so a caller without rights gets the
        // denial even when no company is set.
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany", "bring in attendance");
        if (denied is not null) return Result.Failure<PunchesSaved>(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<PunchesSaved>();

        // The audit actor is the user id as text, falling back to the username when there is no
        // id.
        var actor = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        var attendance = (await CompanyOptions.LoadAsync(_db, companyId, ct)).Attendance;
        var punches = request.Punches;
        // The employee query runs only when some machine ids are ignored, so companies with an
        // empty ignore list skip it.
        if (attendance.IgnoredMachineIds is { Count: > 0 })
        {
            // معرّفات الأجهزة المملوكة لموظفي الشركة النشطين — استعلام واحد؛ بصمات الجهاز المستثنى تُحذف إلا إن كان مملوكًا.
            var owned = AttendanceCalculator.MachineIds((await _db.Employees.AsNoTracking()
                .Where(e => e.CompanyId == companyId && !e.IsDeleted && e.IsActive)
                .Select(e => new { e.Id, e.Code, e.AttendanceId })
                .ToListAsync(ct))
                .Select(e => (e.Id, e.Code, e.AttendanceId)).ToList())
                .Values
                .Select(v => AttendanceCalculator.Key(v.Item1)).ToHashSet();
            // A punch is kept if its user id is not ignored, or if its key matches an employee's
            // attendance id. Both sides pass through AttendanceCalculator.Key before comparing.
            punches = punches
                .Where(p => !attendance.IsIgnored(p.UserId) || owned.Contains(AttendanceCalculator.Key(p.UserId)))
                .ToList();
        }

        var saved = await AttendanceStore.SaveAsync(
            _db, companyId, punches, request.Source, _device.DeviceId, actor, ct);

        // Names are stored only after the punches are saved, so a missing company row leaves the
        // punches saved but the names unchanged.
        if (request.People is { Count: > 0 })
        {
            var found = await _db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct);
            if (found is not null)
            {
                var settings = CompanyOptions.Parse(found.SettingsJson);
                // Blank ids are dropped, and ids are trimmed and compared without regard to case.
                // For example, " 7 " and "7" become one key, "7", holding the first entry's
                // trimmed name.
                var serverPeople = request.People
                    .Where(p => !string.IsNullOrWhiteSpace(p.UserId))
                    .GroupBy(p => p.UserId.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().Name.Trim(), StringComparer.OrdinalIgnoreCase);
                // The new map replaces MachinePeople as a whole rather than merging with it. The
                // rest of the settings parsed from the row are kept through the record copy.
                found.SetSettings((settings with
                {
                    Attendance = settings.Attendance with { MachinePeople = serverPeople },
                }).ToJson(), actor);
                // This save covers only the settings change, and it is recorded under the same
                // actor as the punches.
                await _db.SaveChangesAsync(actor, ct);
            }
        }

        return Result.Success(saved);
    }
}
