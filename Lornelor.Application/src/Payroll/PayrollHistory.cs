using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Current-tax-year salary history per employee — YTD taxable base, tax deducted, whether the
/// requested month is already paid and the number of earlier months without a recorded salary.
/// Fed into the salary-tax engine for cumulative Azerbaijan tax withholding.
/// </summary>
internal static class PayrollHistory
{
    public static async Task<Dictionary<Guid, PayHistory>> LoadAsync(
        IApplicationDbContext db,
        Guid companyId,
        IReadOnlyCollection<Employee> employees,
        DateTime month,
        CancellationToken ct)
    {
        // Truncating to the first of the month lets the loop below stop before the requested
        // month, so a 15 May request never counts May itself as missing.
        month = new DateTime(month.Year, month.Month, 1);
        var taxYear = SalaryTax.TaxYearOf(month);
        var start = SalaryTax.TaxYearStart(taxYear);
        // Up to the end of the requested month: pay for later months is not yet drawn when an
        // earlier month is worked again.
        var end = month.AddMonths(1);
        var ids = employees.Select(e => e.Id).ToList();

        // Only posted (journalled), undeleted payments count. A payment without a period month is
        // placed by its payment date, and taxable falls back to gross.
        var payments = await db.SalaryPayments.AsNoTracking()
            .Where(p => p.CompanyId == companyId && ids.Contains(p.EmployeeId)
                        && !p.IsDeleted && p.JournalEntryId != null
                        && (p.PeriodMonth ?? p.PaymentDate) >= start
                        && (p.PeriodMonth ?? p.PaymentDate) < end)
            .Select(p => new { p.EmployeeId, Taxable = p.TaxableAmount ?? p.GrossAmount,
                p.IncomeTax, Month = p.PeriodMonth ?? p.PaymentDate, p.IncludesSalary })
            .ToListAsync(ct);

        var map = new Dictionary<Guid, PayHistory>();
        foreach (var employee in employees)
        {
            var rows = payments.Where(p => p.EmployeeId == employee.Id).ToList();
            // Cold start: seed the YTD taxable/deducted accumulators with the employee's opening
            // balance only while it belongs to this tax year — an opening from last year is simply
            // ignored once the year rolls over. Without an opening, the months since joining (or
            // since the start of the year) that have no recorded salary run are counted.
            var useOpening = employee.OpeningTaxYear == taxYear;
            var taxable = rows.Sum(p => p.Taxable) + (useOpening ? employee.OpeningTaxableSalary : 0m);
            var tax = rows.Sum(p => p.IncomeTax) + (useOpening ? employee.OpeningTaxDeducted : 0m);

            // Non-salary payments still add to the totals but never mark a month as paid.
            var hasThisMonth = rows.Any(p => p.IncludesSalary
                && p.Month.Year == month.Year && p.Month.Month == month.Month);

            var missingMonths = 0;
            if (!useOpening)
            {
                // A mid-month joiner's own month still counts. For example, joined 10 Feb with a
                // later requested month of 1 May, Feb, Mar and Apr are checked, giving at most 3
                // missing.
                var from = employee.JoinedOn is { } j && j > start ? new DateTime(j.Year, j.Month, 1) : start;
                for (var m = from; m < month; m = m.AddMonths(1))
                {
                    if (!rows.Any(p => p.IncludesSalary && p.Month.Year == m.Year && p.Month.Month == m.Month))
                        missingMonths++;
                }
            }

            // Every employee gets an entry, with zero totals when nothing was paid.
            map[employee.Id] = new PayHistory(taxable, tax, hasThisMonth, missingMonths);
        }
        return map;
    }
}
