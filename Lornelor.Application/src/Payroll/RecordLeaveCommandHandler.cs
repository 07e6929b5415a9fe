/*
 * Checks that the caller may manage the company and that a company is in scope, then loads the
 * employee and the active leave type from that company's options before working out the day count.
 * Every kind of entry has its days rounded to halves. Only the Leave kind is then checked against
 * its date span, overlapping leave and, for paid types, the remaining balance. Other kinds, except
 * encashment (which is refused outright), are stored against the first date alone. The new entry's
 * Id is returned once saved.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Records a leave entry. Leave is checked against the dates, other leave and, when paid, the
/// employee's remaining balance; other kinds of entry are recorded as given.
/// </summary>
public sealed class RecordLeaveCommandHandler : IRequestHandler<RecordLeaveCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public RecordLeaveCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, IDeviceService device)
    {
        _db = db;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result<Guid>> Handle(RecordLeaveCommand request, CancellationToken ct)
    {
        // The permission check runs before the tenant lookup, so a caller without the permission
        // gets the denial even when no company is in scope.
        var deny = PermissionGuard.Deny(_currentUser, "CanManageCompany", "record leave");
        if (deny != null) return Result.Failure<Guid>(deny);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<Guid>();

        if (request.Kind == LeaveEntryKind.Encashment)
            return Result.Failure<Guid>("Leave is paid out (encashed) in the employee's final settlement.");
        if (request.ToDate.Date < request.FromDate.Date)
            return Result.Failure<Guid>("The last day is before the first.");

        var employee = await _db.Employees.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == request.EmployeeId && e.CompanyId == companyId && !e.IsDeleted, ct);
        if (employee == null) return Result.Failure<Guid>("Employee not found.");

        var options = await CompanyOptions.LoadAsync(_db, companyId, ct);
        var leave = options.Payroll.Leave;

        var type = leave.AllTypes.FirstOrDefault(t => t.Id == request.LeaveTypeId);
        // A type that exists but is inactive gets the same message as a missing one.
        if (type == null || !type.IsActive) return Result.Failure<Guid>("Choose the leave type.");

        // Days: as entered, or a leave from the two dates under the employee's own rule.
        var days = request.Days ?? (request.Kind == LeaveEntryKind.Leave
            ? LeaveBook.WorkingDays(request.FromDate, request.ToDate, options.Attendance.For(options.Attendance.RuleFor(employee.Id)))
            : 0m);
        // Rounds to the nearest half day, with halves going up: 1.3 gives 2.6, which rounds to 3,
        // giving 1.5; 1.25 gives 2.5, which rounds to 3, also giving 1.5.
        days = Math.Round(days * 2m, MidpointRounding.AwayFromZero) / 2m;              // half days only
        // A correction may be negative, so only zero is refused; other kinds need a positive
        // count. A computed working-day count that rounds to zero fails here too.
        if (request.Kind == LeaveEntryKind.Correction ? days == 0 : days <= 0)
            return Result.Failure<Guid>(request.Kind == LeaveEntryKind.Leave
                ? "Those dates are all days off or holidays; enter the days if they should count."
                : "Enter the days.");

        if (request.Kind == LeaveEntryKind.Leave)
        {
            // Leave fits inside the dates given; a correction only adds or takes away, so its dates are whatever they are.
            if (days > (decimal)(request.ToDate.Date - request.FromDate.Date).Days + 1)
                return Result.Failure<Guid>("More days than there are between the two dates.");

            // One clash rule, whoever records it.
            var clash = await _db.LeaveEntries.AsNoTracking()
                .Where(l => l.CompanyId == companyId && l.EmployeeId == employee.Id && !l.IsDeleted
                            && l.Kind == LeaveEntryKind.Leave
                            && l.FromDate <= request.ToDate.Date && l.ToDate >= request.FromDate.Date)
                .Select(l => new { l.LeaveTypeName, l.FromDate, l.ToDate })
                .FirstOrDefaultAsync(ct);
            // The overlap test includes both ends, so leave ending on the day another starts
            // counts as a clash. Corrections are not counted, and only the first clash found is
            // reported.
            if (clash != null)
                return Result.Failure<Guid>($"{employee.Name} is already on {clash.LeaveTypeName} leave {clash.FromDate:dd MMM} – {clash.ToDate:dd MMM yyyy}.");

            // Only paid leave counts against the balance.
            if (type.Paid)
            {
                // The balance is loaded for this one employee as at the leave's first day.
                var balance = await LeaveBook.LoadAsync(_db, companyId, leave, request.FromDate, new[] { employee.Id }, ct);
                var remaining = balance.Single().Types.First(t => t.TypeId == type.Id).Balance;
                // Compared after rounding: with 2.5 days remaining, a 3-day request is refused.
                if (days > remaining)
                    return Result.Failure<Guid>($"{employee.Name} has {remaining:0.#} day(s) of {type.Name} leave left in this leave year. " +
                                                "Record the rest as unpaid leave, or add days with a correction.");
            }
        }

        // The user id as text, or the username when there is no id; the entry and the save both
        // record the same value.
        var createdBy = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        var entry = new LeaveEntry(
            companyId,
            employee.Id, employee.Name,
            type.Id, type.Name,
            request.Kind, request.FromDate,
            request.Kind == LeaveEntryKind.Leave ? request.ToDate : request.FromDate,
            days, request.Notes,
            _device.DeviceId,
            createdBy);

        _db.LeaveEntries.Add(entry);
        await _db.SaveChangesAsync(createdBy, ct);
        return Result.Success(entry.Id);
    }
}
