/*
 * Records the gratuity an employee had already built up before LORNELOR as one Opening ledger
 * entry. After the permission, company and amount checks and a lookup of the employee within the
 * company, every live Opening entry for that employee is soft-deleted. For a positive amount, a
 * new Opening entry is then added. Both changes are written in a single SaveChangesAsync call.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// The onboarding case: what was already provisioned before LORNELOR, set once.
/// Re-saving replaces the single opening line rather than stacking them.
/// </summary>
public sealed record SetGratuityOpeningCommand(Guid EmployeeId, decimal Amount, DateTime Date) : IRequest<Result>;

public sealed class SetGratuityOpeningCommandHandler : IRequestHandler<SetGratuityOpeningCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public SetGratuityOpeningCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser,
        IDeviceService device)
    {
        _db = db;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result> Handle(SetGratuityOpeningCommand request, CancellationToken ct)
    {
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany", "change gratuity");
        if (denied is not null) return Result.Failure(denied);
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();
        // Zero passes this check on purpose: it removes the opening line without adding a new one.
        if (request.Amount < 0) return Result.Failure("The opening provision can't be below zero.");

        // Limiting the lookup to the current company and to non-deleted employees stops an opening
        // line being set for another tenant's employee.
        var employee = await _db.Employees.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == request.EmployeeId && e.CompanyId == companyId && !e.IsDeleted, ct);
        if (employee is null) return Result.Failure("Employee not found.");

        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // This query is tracked, unlike the employee lookup, so the soft-delete flags set in the
        // loop below are saved by SaveChangesAsync.
        var existing = await _db.GratuityEntries.Where(g =>
                g.CompanyId == companyId && g.EmployeeId == employee.Id && !g.IsDeleted
                && g.Kind == GratuityEntryKind.Opening)
            .ToListAsync(ct);
        foreach (var old in existing)
        {
            old.IsDeleted = true;
            old.ModifiedOn = DateTime.UtcNow;
            old.ModifiedBy = userId;
        }

        // With an amount of zero, only the deletions are saved; e.g. saving 500 and then 0 leaves
        // the employee with no opening line at all.
        if (request.Amount > 0)
            _db.GratuityEntries.Add(new GratuityEntry(companyId, employee.Id, employee.Name,
                GratuityEntryKind.Opening, request.Date, request.Amount,
                "Provision brought forward (before LORNELOR)", _device.DeviceId, userId));

        await _db.SaveChangesAsync(userId, ct);
        return Result.Success();
    }
}
