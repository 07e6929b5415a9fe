using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// The working a month's salary is paid by — the income tax worked out, the eobi, and the rest
/// the slip deducts, each with the method behind it.
///
/// This is what the salary slip applies and the calculator explains, so a month's pay is
/// worked exactly one way, wherever it is paid or shown. Saves nothing.
/// </summary>
public sealed record GetSalaryWorkingQuery(Guid EmployeeId, DateTime Month, decimal Bonus = 0, decimal OtherDeductions = 0)
    : IRequest<Result<SalaryWorking>>;

public sealed class GetSalaryWorkingQueryHandler(IApplicationDbContext db)
    : IRequestHandler<GetSalaryWorkingQuery, Result<SalaryWorking>>
{
    public Task<Result<SalaryWorking>> Handle(GetSalaryWorkingQuery request, CancellationToken ct) =>
        SalaryWorkings.ForAsync(db, request.EmployeeId, request.Month, request.Bonus, request.OtherDeductions, ct);
}

/// <summary>
/// The working for a month's pay that the preview, the calculator and the posting all get at the
/// same way — the employee's month drawn and tax paid to date, his pay terms, the tax year's rates,
/// and the company's payroll settings.
///
/// One method of using the figures, so the salary slip paid and the one shown on screen can't
/// drift from one another.
/// </summary>
internal static class SalaryWorkings
{
    public static async Task<Result<SalaryWorking>> ForAsync(
        IApplicationDbContext db, Guid employeeId, DateTime month, decimal bonus, decimal otherDeductions, CancellationToken ct)
    {
        // Every lookup below is filtered by this company, so without one nothing is read.
        if (!TenantScope.TryGetCompanyId(out var companyId))
        {
            return TenantScope.MissingCompany<SalaryWorking>();
        }

        // An employee of another company, or a deleted one, reads as not found.
        var employee = await db.Employees
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == employeeId && e.CompanyId == companyId && !e.IsDeleted, ct);
        if (employee == null)
        {
            return Result.Failure<SalaryWorking>("Employee not found.");
        }

        // Negatives are refused rather than clamped, since a negative bonus would lower the
        // month's taxable pay.
        if (bonus < 0 || otherDeductions < 0)
        {
            return Result.Failure<SalaryWorking>("Bonus and other deductions can't be below zero.");
        }

        // The history is loaded as it stands before this month, counted from its first day.
        month = new DateTime(month.Year, month.Month, 1);
        var history = (await PayrollHistory.LoadAsync(db, companyId, [employee], month, ct))[employee.Id];
        var options = (await CompanyOptions.LoadAsync(db, companyId, ct)).Payroll;
        // Basic plus allowances is the usual monthly pay. Once this month's salary is paid, a
        // further run carries the bonus only. Income tax and EOBI need both the employee's flag
        // and the company setting.
        var working = SalaryTax.Work(
            month,
            employee.BasicSalary + employee.MonthlyAllowances,
            bonus,
            !history.SalaryPaid,
            history.PaidToDate,
            history.TaxToDate,
            employee.IncomeTaxApplies && options.UseIncomeTax,
            employee.EobiApplies && options.UseEobi,
            otherDeductions,
            options,
            SalaryTax.CurrentSlabs);
        // Work leaves MissingMonths unset, so the history supplies it.
        return Result.Success(working with { MissingMonths = history.MissingMonths });
    }
}
