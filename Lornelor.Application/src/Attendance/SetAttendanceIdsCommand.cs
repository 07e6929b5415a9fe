using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Payroll;

namespace Lornelor.Application.Features.Attendance;

/// <summary>One person's card number on the fingerprint machine; blank takes it off.</summary>
public sealed record EmployeeAttendanceId(Guid EmployeeId, string? AttendanceId);

/// <summary>
/// Gives the people listed the numbers they go by on the machine. A row left blank takes
/// the number off; people not listed keep theirs.
/// </summary>
public sealed record SetAttendanceIdsCommand(
    IReadOnlyList<EmployeeAttendanceId> Ids) : IRequest<Result>;

public sealed class SetAttendanceIdsCommandHandler : IRequestHandler<SetAttendanceIdsCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public SetAttendanceIdsCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(SetAttendanceIdsCommand request, CancellationToken ct)
    {
        string? notYou = PermissionGuard.Deny(_currentUser, "CanManageCompany", "manage payroll");
        if (notYou is not null)
        {
            return Result.Failure(notYou);
        }

        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany();
        }

        // Loaded with tracking, because the employees whose number changes are saved from this
        // list.
        var employees = await _db.Employees
            .Where(e => e.CompanyId == companyId && !e.IsDeleted)
            .ToListAsync(ct);

        // Listing one employee twice throws here. Blank or whitespace becomes null and the rest is
        // trimmed, so " 12 " is stored as "12".
        var changes = request.Ids.ToDictionary(
            i => i.EmployeeId,
            i => string.IsNullOrWhiteSpace(i.AttendanceId) ? null : i.AttendanceId!.Trim());

        // The length limit is checked on the trimmed number.
        if (changes.Values.Any(v => v is { Length: > 50 }))
        {
            return Result.Failure("A machine number can be up to 50 characters.");
        }

        // The machine writes its log by the number, so two people on one number answer, and
        // are paid, for each other's days. Active people are checked together with anyone
        // being given a number here, even if they are no longer active.
        var clash = employees
            .Where(e => e.IsActive || changes.ContainsKey(e.Id))
            .Select(e => (Id: e.Id, e.Code,
                Number: changes.TryGetValue(e.Id, out var n) ? n : e.AttendanceId))
            .ToList()
            .Where(e => e.Number is not null)
            .GroupBy(e => AttendanceCalculator.Key(e.Number!))
            .FirstOrDefault(g => g.Count() > 1);
        if (clash is not null)
        {
            return Result.Failure(
                $"Machine number {clash.Key} is given to {string.Join(" and ", clash.Select(t => employees.First(e => e.Id == t.Id).Name))}.");
        }

        string actor = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // Only this company's listed employees whose number really differs are written; listed ids
        // outside the company are left out.
        foreach (var employee in employees.Where(e => changes.ContainsKey(e.Id) && e.AttendanceId != changes[e.Id]))
        {
            employee.SetAttendanceId(changes[employee.Id], actor);
        }
        await _db.SaveChangesAsync(actor, ct);

        return Result.Success();
    }
}
