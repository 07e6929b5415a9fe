/*
 * Adds the requested attendance-machine numbers to a company's ignored list, or removes them from
 * it. The handler checks permission and the tenant company, then trims and validates the input.
 * When ignoring, it refuses any number an active employee owns. It then rebuilds the list from the
 * stored settings JSON and saves it under the current user.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Attendance;

// Marks attendance-machine numbers as ignored (or takes them off that list again).
// The ignored numbers are kept in the company's attendance settings.
public sealed record IgnoreMachinePeopleCommand(
    IReadOnlyList<string> MachineIds,
    bool Ignore = true) : IRequest<Result>;

public sealed class IgnoreMachinePeopleCommandHandler(
    IApplicationDbContext db,
    ICurrentUserService currentUser)
    : IRequestHandler<IgnoreMachinePeopleCommand, Result>
{
    public async Task<Result> Handle(IgnoreMachinePeopleCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(currentUser, "CanManageCompany",
            "change attendance settings");
        if (denied is not null) return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();

        // Blank entries are dropped and the rest are trimmed, so ["  A1 ", ""] becomes ["A1"].
        var asked = request.MachineIds
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .ToList();
        if (asked.Count == 0) return Result.Failure("Choose the numbers on the machine.");
        if (asked.Any(n => n.Length > 50))
            return Result.Failure(
                "A machine number can be up to 50 characters.");

        var company = await db.Companies.FirstOrDefaultAsync(c => c.Id == companyId, ct);
        if (company is null) return Result.Failure("No active company.");

        if (request.Ignore)
        {
            // A number that an active employee still owns cannot be ignored.
            var owners = await db.Employees.AsNoTracking()
                .Where(e => e.CompanyId == companyId && !e.IsDeleted && e.IsActive)
                .Select(e => new { e.Id, e.Code, e.AttendanceId, e.Name })
                .ToListAsync(ct);

            // Maps each active employee's machine number, compared through Key, to that employee's
            // Id, so a requested number can be traced back to its owner.
            var ownerOf = AttendanceCalculator.MachineIds(owners
                    .Select(e => (e.Id, e.Code, e.AttendanceId))
                    .ToList())
                .ToDictionary(v => AttendanceCalculator.Key(v.Value.Item1), v => v.Key);

            // Only the first owned number is reported, and the whole request fails without
            // changing settings.
            var owned = asked.FirstOrDefault(n => ownerOf.ContainsKey(AttendanceCalculator.Key(n)));
            if (owned is not null)
            {
                var owner = owners.First(e => e.Id == ownerOf[AttendanceCalculator.Key(owned)]);
                return Result.Failure(
                    $"Number {owned} is {owner.Name}'s on the machine, so it's read.");
            }
        }

        var current = CompanyOptions.Parse(company.SettingsJson);
        var keys = asked.Select(AttendanceCalculator.Key).ToHashSet();

        // Entries matching any requested key are removed in both modes, and with Ignore false this
        // is the whole change. A missing list starts empty.
        var ignored = current.Attendance.IgnoredMachineIds?
            .Where(i => !keys.Contains(AttendanceCalculator.Key(i)))
            .ToList() ?? [];

        // Keeps the first spelling given for each key, so a duplicate in the request is stored
        // once.
        if (request.Ignore)
            ignored.AddRange(asked
                .GroupBy(AttendanceCalculator.Key)
                .Select(g => g.First()));

        var username = currentUser.UserId?.ToString() ?? currentUser.Username;

        // An empty list is stored as null; otherwise entries are sorted by length, then by text,
        // so 100, 7, 12 become 7, 12, 100.
        company.SetSettings((current with
        {
            Attendance = current.Attendance with
            {
                IgnoredMachineIds = ignored.Count == 0
                    ? null
                    : ignored.OrderBy(i => i.Length).ThenBy(i => i).ToList()
            }
        }).ToJson(), username);

        // SetSettings changes only the tracked company, and nothing is persisted until this save.
        await db.SaveChangesAsync(username, ct);
        return Result.Success();
    }
}
