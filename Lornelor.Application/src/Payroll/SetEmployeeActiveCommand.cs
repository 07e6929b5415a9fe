/*
 * Reactivates or deactivates one employee of the current tenant company. The handler checks the
 * permission and then the company scope. It then loads the employee, applies the change and saves
 * it under the acting user's identity.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Payroll;

/// <summary>Mark an employee active again, or retire them.</summary>
public sealed record SetEmployeeActiveCommand(
    Guid EmployeeId,
    bool Active,
    DateTime? ResignedOn = null,
    string? Reason = null) : IRequest<Result>;

public sealed class SetEmployeeActiveCommandHandler : IRequestHandler<SetEmployeeActiveCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public SetEmployeeActiveCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(SetEmployeeActiveCommand request, CancellationToken ct)
    {
        if (PermissionGuard.Deny(_currentUser, "CanManageCompany", "manage payroll") is { } d)
            return Result.Failure(d);
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany();

        // Filtering by company and IsDeleted means an id from another company, or a deleted
        // employee, is reported as not found.
        var employee = await _db.Employees.FirstOrDefaultAsync(
            e => e.Id == request.EmployeeId && e.CompanyId == companyId && !e.IsDeleted, ct);
        if (employee is null) return Result.Failure("Employee not found.");

        // UserId is used when present and Username otherwise. The same value is recorded on the
        // employee and passed to SaveChangesAsync.
        var by = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        // On reactivation, ResignedOn and Reason are ignored.
        if (request.Active) employee.Reactivate(by);
        else employee.Deactivate(request.ResignedOn, request.Reason, by);

        await _db.SaveChangesAsync(by, ct);
        return Result.Success();
    }
}
