/*
 * Adds an employee to the signed-in account's active company. Checks run in a fixed order:
 * permission, active company, required code and name, a non-negative salary, then a unique code
 * among that company's non-deleted employees. The first check that fails returns a failure result,
 * and nothing is saved. On success the new employee is stamped with the device id and the acting
 * user, then saved, and its id is returned.
 */
using MediatR;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// BasicSalary may be zero, because only negative values are refused below; Designation is not
/// validated at all.
/// </summary>
public record CreateEmployeeCommand(string Code, string Name, string Designation, decimal BasicSalary)
    : IRequest<Result<Guid>>;

public sealed class CreateEmployeeCommandHandler : IRequestHandler<CreateEmployeeCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _deviceService;

    public CreateEmployeeCommandHandler(IApplicationDbContext context, ICurrentUserService currentUser, IDeviceService deviceService)
    {
        _context = context;
        _currentUser = currentUser;
        _deviceService = deviceService;
    }

    public async Task<Result<Guid>> Handle(CreateEmployeeCommand request, CancellationToken cancellationToken)
    {
        // A non-null value is the refusal message to return, so the handler stops before touching
        // the database.
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany", "manage payroll");
        if (denied is not null)
        {
            return Result.Failure<Guid>(denied);
        }

        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
        {
            return Result.Failure<Guid>("No active company for this account. Please sign in again.");
        }

        if (string.IsNullOrWhiteSpace(request.Code) || string.IsNullOrWhiteSpace(request.Name))
        {
            return Result.Failure<Guid>("Enter an employee code and name.");
        }

        if (request.BasicSalary < 0)
        {
            return Result.Failure<Guid>("Salary cannot be negative.");
        }

        // Only the code is trimmed, so " E01 " is stored and compared as "E01"; Name and
        // Designation are passed on exactly as given.
        var code = request.Code.Trim();
        // The check skips soft-deleted rows, so the code of a deleted employee can be used again.
        var duplicate = await _context.Employees
            .AnyAsync(e => e.CompanyId == company.Id && !e.IsDeleted && e.Code == code, cancellationToken);
        if (duplicate)
        {
            return Result.Failure<Guid>($"An employee with code {code} already exists.");
        }

        // The user id as text is preferred, with the username as a fallback when there is no id;
        // the same value is used for the entity and for the save.
        var who = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        var employee = new Employee(
            company.Id,
            code,
            request.Name,
            request.Designation,
            request.BasicSalary,
            _deviceService.DeviceId,
            who);

        _context.Employees.Add(employee);
        await _context.SaveChangesAsync(who, cancellationToken);

        return Result.Success(employee.Id);
    }
}
