using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

public sealed record ImportEmployeesCommand(IReadOnlyList<EmployeeSheetRow> Rows)
    : IRequest<Result<EmployeesImported>>;

/// <summary>
/// Moves employees from a sheet into a company. Code is the natural key: an
/// existing Code is updated and a new one is added.
///
/// Only the cells a row fills in change an employee; an empty cell keeps what
/// is already there. A new employee has income tax and EOBI applied unless the
/// sheet says otherwise. Opening tax figures are not set by the sheet.
/// </summary>
public sealed class ImportEmployeesCommandHandler
    : IRequestHandler<ImportEmployeesCommand, Result<EmployeesImported>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;

    public ImportEmployeesCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser,
        IDeviceService device)
    {
        _db = db;
        _currentUser = currentUser;
        _device = device;
    }

    public async Task<Result<EmployeesImported>> Handle(
        ImportEmployeesCommand request, CancellationToken ct)
    {
        // Permission is checked before the company scope, so a user without the right is refused
        // without anything else being looked at.
        var denied = PermissionGuard.Deny(_currentUser, "CanManageCompany",
            "manage payroll");
        if (denied is not null) return Result.Failure<EmployeesImported>(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<EmployeesImported>();

        // One sheet cannot say two things about one person.
        var dup = request.Rows
            .GroupBy(r => r.Code, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        // Codes match case-insensitively, so "e01" and "E01" count as the same code. A single
        // repeat refuses the whole sheet and nothing is saved.
        if (dup is not null)
            return Result.Failure<EmployeesImported>(
                $"Code {dup.Key} is on the sheet twice.");

        // With no user id, the username is recorded as the author instead.
        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        // Load every existing employee first, so a Code that appears as new is
        // only added once.
        var existing = (await _db.Employees
            .Where(e => e.CompanyId == companyId && !e.IsDeleted)
            .ToListAsync(ct))
            .ToDictionary(e => e.Code, StringComparer.OrdinalIgnoreCase);

        int added = 0, changed = 0;
        foreach (var row in request.Rows)
        {
            var isNew = !existing.TryGetValue(row.Code, out var e);
            if (isNew)
            {
                // An empty salary cell gives a new employee a basic salary of 0.
                e = new Employee(companyId, row.Code, row.Name,
                    row.Designation, row.BasicSalary ?? 0, _device.DeviceId, userId);
                _db.Employees.Add(e);
                // This keeps the dictionary in step with what has been added in this run.
                existing[row.Code] = e;
                added++;
            }
            else
            {
                e.Update(
                    row.Name,
                    row.Designation ?? e.Designation,
                    row.BasicSalary ?? e.BasicSalary,
                    isActive: row.Active ?? e.IsActive,
                    userId);
                changed++;
            }

            // Monthly allowances and the opening tax figures are passed back as they are, so the
            // sheet never changes them.
            e.SetPayrollDetails(
                monthlyAllowances: e.MonthlyAllowances,
                cnic: row.Cnic ?? e.Cnic,
                joinedOn: row.JoinedOn ?? e.JoinedOn,
                incomeTaxApplies: row.IncomeTax ?? (isNew || e.IncomeTaxApplies),
                eobiApplies: row.Eobi ?? (isNew || e.EobiApplies),
                openingTaxYear: e.OpeningTaxYear,
                openingTaxableSalary: e.OpeningTaxableSalary,
                openingTaxDeducted: e.OpeningTaxDeducted,
                userId);
            // No pay items on a row keeps the current ones. Any list, even an empty one, replaces
            // them.
            if (row.Items is not null)
                e.SetPayItems(PayItems.StandingJson(row.Items), userId);
        }
        // All rows are saved in one call at the end.
        await _db.SaveChangesAsync(userId, ct);
        return Result.Success<EmployeesImported>(new EmployeesImported(added, changed));
    }
}

public sealed record EmployeesImported(int Added, int Updated);
