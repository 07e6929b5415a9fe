/*
 * Lists the current company's non-deleted employees as EmployeeDto rows, active ones first and
 * then by name. Each employee's standing pay items are parsed from JSON, kept only if they match
 * an item in the company's payroll options, and summed into allowance and deduction totals. When a
 * user service is present and the caller is unauthenticated or lacks CanManageCompany, the rows
 * are rebuilt with pay and personal figures zeroed or nulled. With no user service the rows go out
 * unmasked.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// The default of true also returns inactive employees; false keeps only IsActive rows.
/// </summary>
public record GetEmployeesQuery(
    bool IncludeInactive = true) : IRequest<Result<IReadOnlyList<EmployeeDto>>>;

public sealed class GetEmployeesQueryHandler
    : IRequestHandler<GetEmployeesQuery, Result<IReadOnlyList<EmployeeDto>>>
{
    private readonly IApplicationDbContext _context;

    // Null-tolerant: the handler may be built without a user.
    private readonly ICurrentUserService? _currentUser;

    public GetEmployeesQueryHandler(
        IApplicationDbContext context, ICurrentUserService? currentUser = null)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result<IReadOnlyList<EmployeeDto>>> Handle(
        GetEmployeesQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<EmployeeDto>>();

        var rows = await _context.Employees.AsNoTracking()
            .Where(e => e.CompanyId == companyId
                && !e.IsDeleted
                && (request.IncludeInactive || e.IsActive))
            .OrderByDescending(e => e.IsActive)
            .ThenBy(e => e.Name)
            .ToListAsync(cancellationToken);

        var options = await CompanyOptions.LoadAsync(_context, companyId, cancellationToken);
        // Keyed by item id so the lookups below can classify each standing item as an allowance or
        // a deduction.
        var items = PayItems.Of(options.Payroll).ToDictionary(i => i.Id);

        var all = rows.Select(e =>
        {
            // Items whose id is not in the current options are dropped, which also keeps
            // items[s.ItemId] below from missing a key.
            var standing = PayItems.ParseStanding(e.PayItemsJson)
                .Where(s => items.ContainsKey(s.ItemId))
                .ToList();
            // Standing items of 5,000 and 2,000 marked as allowances and 1,000 marked as a
            // deduction give totals of 7,000 and 1,000.
            return new EmployeeDto(e.Id, e.Code, e.Name, e.Designation, e.BasicSalary,
                e.IsActive, e.MonthlyAllowances, e.Cnic, e.JoinedOn, e.IncomeTaxApplies,
                e.EobiApplies, e.OpeningTaxYear, e.OpeningTaxableSalary,
                e.OpeningTaxDeducted, standing,
                standing.Where(s => items[s.ItemId].IsAllowance).Sum(s => s.Amount),
                standing.Where(s => items[s.ItemId].IsDeduction).Sum(s => s.Amount),
                e.ResignedOn, e.InactiveReason, e.Email, e.Department, e.Phone,
                e.BankAccount, e.PfApplies, e.PfOpeningEmployee, e.PfOpeningEmployer,
                e.PfOpeningDate);
        }).ToList();

        // Mask salaries unless the caller has CanManageCompany.
        if (_currentUser is not null && (!_currentUser.IsAuthenticated || PermissionGuard.Deny(
            _currentUser, nameof(Lornelor.Domain.Authorization.AppClaims.CanManageCompany), "see payroll") is not null))
            all = all.Select(e => new EmployeeDto(
                e.Id, e.Code, e.Name, e.Designation, 0m, e.IsActive, 0m, null, null,
                true, false, null, 0m, 0m, null, 0m, 0m, null, null, null,
                e.Department, null, null, false, 0m, 0m, null)).ToList();

        return Result<IReadOnlyList<EmployeeDto>>.Success(all);
    }
}
