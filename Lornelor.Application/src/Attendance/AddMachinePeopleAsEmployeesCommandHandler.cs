using MediatR;

using Microsoft.EntityFrameworkCore;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Attendance;

/// <summary>
/// Turns machine numbers that are not on file yet into employees in one go, so a
/// manager does not have to type dozens of names and codes by hand.
///
/// A number that already belongs to an active employee is refused with the
/// name of its owner.
/// </summary>
public sealed class AddMachinePeopleAsEmployeesCommandHandler
    : IRequestHandler<AddMachinePeopleAsEmployeesCommand, Result<int>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public AddMachinePeopleAsEmployeesCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser,
        IDeviceService device)
    {
        _db = db;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result<int>> Handle(AddMachinePeopleAsEmployeesCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(_currentUser, "CanManageCompany", "manage payroll") is { } denied)
            return Result.Failure<int>(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<int>();

        // Rows with a blank number are dropped without error, so only these count toward the total
        // returned at the end.
        var people = request.People.Where(p => !string.IsNullOrWhiteSpace(p.MachineId)).ToList();
        if (people.Count == 0)
            return Result.Failure<int>("Tick at least one person to add.");

        if (people.FirstOrDefault(p => string.IsNullOrWhiteSpace(p.Name)) is { } nameless)
            return Result.Failure<int>($"Enter a name for number {nameless.MachineId.Trim()}.");
        if (people.FirstOrDefault(p => p.BasicSalary < 0) is { } owes)
            return Result.Failure<int>($"{owes.Name.Trim()}'s salary can't be negative.");

        // The same number ticked twice, by two different spellings of it.
        if (people.GroupBy(p => AttendanceCalculator.Key(p.MachineId)).FirstOrDefault(g => g.Count() > 1) is { } doubled)
            return Result.Failure<int>($"Number {doubled.First().MachineId.Trim()} is ticked twice.");

        // Deleted employees are left out, so their codes can be given out again.
        var employees = await _db.Employees
            .Where(e => e.CompanyId == companyId && !e.IsDeleted)
            .ToListAsync(ct);

        // Who already holds which number, so we can name the clash instead of
        // creating two people on the same one.
        var taken = AttendanceCalculator.MachineIds(employees
            .Where(e => e.IsActive)
            .Select(e => (e.Id, e.Code, e.AttendanceId))
            .ToList())
            .ToDictionary(v => AttendanceCalculator.Key(v.Value.Item1), v => v.Key);

        // Only active employees are in the map, so a number held by an inactive employee does not
        // block a new one.
        if (people.FirstOrDefault(p => taken.ContainsKey(AttendanceCalculator.Key(p.MachineId))) is { } already)
        {
            var owner = employees.First(e => e.Id == taken[AttendanceCalculator.Key(already.MachineId)]);
            return Result.Failure<int>($"Number {already.MachineId.Trim()} already belongs to {owner.Name}.");
        }

        // Codes are built from the number, with a numbered suffix when that
        // code is already on file.
        var usedCodes = employees.Select(e => e.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var who = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        foreach (var person in people)
        {
            var number = person.MachineId.Trim();
            var code = $"E-{number}";
            // Suffixes start at 2. If E-17 and E-17-2 are on file, the new code is E-17-3. The
            // check ignores case.
            for (var suffix = 2; usedCodes.Contains(code); suffix++)
                code = $"E-{number}-{suffix}";
            // Recording the code stops two people in this batch from getting the same one.
            usedCodes.Add(code);

            // decimal.Round rounds to even, so 10.125 becomes 10.12 and 10.135 becomes 10.14.
            var employee = new Employee(
                companyId,
                code,
                person.Name.Trim(),
                string.IsNullOrWhiteSpace(person.Designation) ? null : person.Designation.Trim(),
                decimal.Round(person.BasicSalary, 2),
                _device.DeviceId,
                who);
            employee.SetAttendanceId(number, who);

            _db.Employees.Add(employee);
        }

        // Every check runs before the first Add, so a refusal never leaves employees queued.
        await _db.SaveChangesAsync(who, ct);
        return Result.Success(people.Count);
    }
}
