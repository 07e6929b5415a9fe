using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// An employee's optional contact and statutory details, folded into one block so the command
/// stays readable.
/// </summary>
public sealed record EmployeeExtras(
    string? Department, string? Phone, string? BankAccount,
    bool PfApplies, decimal PfOpeningEmployee, decimal PfOpeningEmployer, DateTime? PfOpeningDate);

/// <summary>
/// Saves an employee's payroll details: the fixed monthly salary and allowances, identity
/// papers, joining date and which statutory deductions apply to them, plus the tax already
/// deducted earlier in the year (so the year's tax is worked out fairly). Setting the recurring
/// allowances and deductions (<see cref="Items"/>) is optional.
/// </summary>
public sealed record SaveEmployeePayrollCommand(
    Guid EmployeeId, string Name, string? Designation,
    decimal BasicSalary, decimal MonthlyAllowances,
    string? Cnic, DateTime? JoinedOn,
    bool IncomeTaxApplies, bool EobiApplies,
    int? OpeningTaxYear, decimal OpeningTaxableSalary, decimal OpeningTaxDeducted,
    bool IsActive = true,
    IReadOnlyList<EmployeePayItem>? Items = null,
    DateTime? ResignedOn = null,
    string? InactiveReason = null,
    string? Email = null,
    EmployeeExtras? Extras = null) : IRequest<Result>;

public sealed class SaveEmployeePayrollCommandHandler : IRequestHandler<SaveEmployeePayrollCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public SaveEmployeePayrollCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<Result> Handle(SaveEmployeePayrollCommand request, CancellationToken ct)
    {
        // Permission is checked before anything else, so a denied caller learns nothing about the
        // company or the employee.
        var denied = PermissionGuard.Deny(_currentUser, nameof(Domain.ValueObjects.RolePermissions.CanManageCompany), "manage payroll");
        if (denied is not null) return Result.Failure(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany();
        if (string.IsNullOrWhiteSpace(request.Name)) return Result.Failure("Enter the employee's name.");
        // Rejects negatives before loading the employee, so bad input costs no query.
        if (request.BasicSalary < 0 || request.MonthlyAllowances < 0
            || request.OpeningTaxableSalary < 0 || request.OpeningTaxDeducted < 0)
            return Result.Failure("Salary, allowances and opening figures can't be below zero.");

        // Filtering on company and the deleted flag makes an id from another company, or a deleted
        // employee, read as "not found".
        var employee = await _db.Employees
            .FirstOrDefaultAsync(e => e.Id == request.EmployeeId && e.CompanyId == companyId && !e.IsDeleted, ct);
        if (employee is null) return Result.Failure("Employee not found.");

        // Falls back to the username when the current user has no id.
        var by = _currentUser.UserId?.ToString() ?? _currentUser.Username;
        employee.Update(request.Name, request.Designation, request.BasicSalary, request.IsActive, by);

        // Going inactive carries why and when the employee left; coming back clears that record.
        if (request.IsActive) employee.Reactivate(by);
        else employee.Deactivate(request.ResignedOn, request.InactiveReason, by);

        employee.SetPayrollDetails(request.MonthlyAllowances, request.Cnic, request.JoinedOn,
            request.IncomeTaxApplies, request.EobiApplies,
            request.OpeningTaxYear, request.OpeningTaxableSalary, request.OpeningTaxDeducted, by);

        // The mail address is optional; a value still has to look like one.
        if (request.Email is not null)
        {
            var email = request.Email.Trim();
            // Whitespace-only trims to empty and is accepted as blank. A null Email skips this
            // block and leaves the stored address unchanged.
            if (email.Length > 0 && (email.Length > 200 || !email.Contains('@') || email.Contains(' ')))
                return Result.Failure("Enter the employee's email like name@example.com, or leave it blank.");
            employee.SetEmail(email, by);
        }

        // The optional contact and provident fund details, saved together.
        var ext = request.Extras;
        // Without Extras, the contact and provident fund fields stay as they are.
        if (ext is not null)
        {
            if (ext.PfOpeningEmployee < 0 || ext.PfOpeningEmployer < 0)
                return Result.Failure("The opening provident fund can't be below zero.");
            employee.SetContactDetails(ext.Department, ext.Phone, ext.BankAccount, by);
            employee.SetProvidentFund(ext.PfApplies, ext.PfOpeningEmployee, ext.PfOpeningEmployer, ext.PfOpeningDate, by);
        }

        // A null list leaves the pay items unchanged. An empty list still reaches SetPayItems.
        if (request.Items is not null)
        {
            if (request.Items.Any(i => i.Amount < 0))
                return Result.Failure("Allowances and deductions can't be below zero.");
            employee.SetPayItems(PayItems.StandingJson(request.Items), by);
        }

        // Nothing is written until this single save. The failures returned after the entity was
        // changed above therefore persist none of those edits through this call.
        await _db.SaveChangesAsync(by, ct);
        return Result.Success();
    }
}
