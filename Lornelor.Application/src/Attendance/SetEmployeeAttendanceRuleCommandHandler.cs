/*
 * Sets or clears one employee's attendance rule, which is kept inside the company's settings JSON
 * rather than on the employee row. The handler checks permission and tenant, confirms the employee
 * is in the company and not deleted, then parses the settings and checks the rule against them. It
 * rebuilds the rule map, writes the whole settings document back through the company, and saves
 * under the acting user's id, or their username when there is no id.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Payroll;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Attendance;

/// <summary>
/// Puts an employee on their own attendance rule, or back on the company rule:
/// <paramref name="Rule"/> <c>null</c> does the latter.
/// </summary>
public sealed record SetEmployeeAttendanceRuleCommand(
    Guid EmployeeId,
    EmployeeAttendanceRule? Rule) : IRequest<Result>;

public sealed class SetEmployeeAttendanceRuleCommandHandler : IRequestHandler<SetEmployeeAttendanceRuleCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public SetEmployeeAttendanceRuleCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(SetEmployeeAttendanceRuleCommand request, CancellationToken ct)
    {
        string? notYou = PermissionGuard.Deny(_currentUser, "CanManageCompany", "change attendance settings");
        if (notYou is not null)
        {
            return Result.Failure(notYou);
        }

        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany();
        }

        // Only existence is checked; the employee row is never changed here, so it is not tracked.
        bool theirs = await _db.Employees.AsNoTracking()
            .AnyAsync(e => e.Id == request.EmployeeId
                           && e.CompanyId == companyId
                           && !e.IsDeleted, ct);
        if (!theirs)
        {
            return Result.Failure("Employee not found.");
        }

        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct);
        if (company is null)
        {
            return Result.Failure("No active company.");
        }

        var settings = CompanyOptions.Parse(company.SettingsJson);

        var rule = request.Rule;
        if (rule is not null)
        {
            // A named shift must still exist in the company settings; a null ShiftId passes
            // without this check.
            if (rule.ShiftId is { } shiftId && settings.Attendance.ShiftById(shiftId) is null)
            {
                return Result.Failure("That shift isn't there any more; choose another.");
            }

            // The range is inclusive: 240 passes, 241 fails; null means the shift's own grace
            // applies.
            if (rule.GraceMinutes is { } grace && grace is < 0 or > 240)
            {
                return Result.Failure("Late after: 0 to 240 minutes (blank: the shift's).");
            }

            // Counting distinct days means a list naming Monday twice plus five other days counts
            // six, not seven, and passes.
            if (rule.WeeklyOff?.Distinct().Count() == 7)
            {
                return Result.Failure("Every day can't be a day off.");
            }

            // Catches numbers cast to the enum that match no named member.
            if (!Enum.IsDefined(rule.Punches))
            {
                return Result.Failure("Choose how the time is read from the punches.");
            }

            // Duplicates are dropped and the days sorted, so the same set is stored the same way
            // whatever order it arrived in.
            rule = rule with { WeeklyOff = rule.WeeklyOff?.Distinct().OrderBy(d => d).ToList() };
        }

        // The map is copied so the parsed settings are not changed in place; they are replaced
        // through the with-expression below.
        var rules = new Dictionary<Guid, EmployeeAttendanceRule>(
            settings.Attendance.EmployeeRules ?? new Dictionary<Guid, EmployeeAttendanceRule>());

        // A plain rule is the company rule, so it is not kept for the employee.
        if (rule is null || rule.IsPlain)
        {
            rules.Remove(request.EmployeeId);
        }
        else
        {
            rules[request.EmployeeId] = rule;
        }

        string actor = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // An empty map is stored as null, not as an empty object.
        company.SetSettings(
            (settings with
            {
                Attendance = settings.Attendance with
                {
                    EmployeeRules = rules.Count == 0 ? null : rules
                }
            }).ToJson(),
            actor);
        await _db.SaveChangesAsync(actor, ct);

        return Result.Success();
    }
}
