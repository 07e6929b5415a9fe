/*
 * Builds salary slips for the current company's posted salary payments, chosen by payment ids, a
 * payroll run or a month. The selected payments are loaded first. Then batched queries load the
 * employees, runs, account names, tax-year history, provident fund movements, loans, recoveries,
 * company options and attendance. Each slip is then assembled in memory from those collections,
 * with no query per payment. Running figures count only entries up to the slip's month or pay
 * date, and within the same month only rows created no later than the payment itself.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Payroll;

public sealed class GetSalarySlipsQueryHandler(IApplicationDbContext db) : IRequestHandler<GetSalarySlipsQuery, Result<IReadOnlyList<SalarySlipDto>>>
{
    public async Task<Result<IReadOnlyList<SalarySlipDto>>> Handle(GetSalarySlipsQuery request, CancellationToken ct)
    {
        // Without a company in scope the handler returns the MissingCompany failure before
        // touching the database.
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<SalarySlipDto>>();

        IQueryable<SalaryPayment> q = db.SalaryPayments.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.JournalEntryId != null);             // only posted ones have a slip

        // The selectors are checked in a fixed order: a non-empty id list wins over a run, and a
        // run wins over a month. An empty id list counts as no ids. With no selector at all, every
        // posted payment of the company is returned.
        if (request.PaymentIds is { Count: > 0 }) q = q.Where(p => request.PaymentIds.Contains(p.Id));
        else if (request.RunId is { } runId) q = q.Where(p => p.PayrollRunId == runId);
        else if (request.Month is { } m)
        {
            // The day in the requested month is ignored. For example, March 2024 filters on the
            // half-open range from 1 March up to, but not including, 1 April.
            var month = new DateTime(m.Year, m.Month, 1);
            var next = month.AddMonths(1);
            q = q.Where(p => (p.PeriodMonth ?? p.PaymentDate) >= month && (p.PeriodMonth ?? p.PaymentDate) < next);
        }

        var payments = await q.ToListAsync(ct);
        // Returning here keeps the later Min over payments from running on an empty list, where it
        // would throw.
        if (payments.Count == 0) return Result.Success<IReadOnlyList<SalarySlipDto>>(Array.Empty<SalarySlipDto>());

        var employeeIds = payments.Select(p => p.EmployeeId).Distinct().ToList();
        // A payment whose employee is not found still gets a slip, built from the name stored on
        // the payment.
        var employees = await db.Employees.AsNoTracking().Where(e => employeeIds.Contains(e.Id)).ToDictionaryAsync(e => e.Id, ct);

        var runIds = payments.Where(p => p.PayrollRunId.HasValue).Select(p => p.PayrollRunId!.Value).Distinct().ToList();
        var runs = await db.PayrollRuns.AsNoTracking().Where(r => runIds.Contains(r.Id))
            .Select(r => new { r.Id, r.Number, r.PaidFromAccountId }).ToDictionaryAsync(r => r.Id, ct);

        var accountIds = runs.Values.Where(r => r.PaidFromAccountId.HasValue).Select(r => r.PaidFromAccountId!.Value).Distinct().ToList();
        var accountNames = await db.ChartOfAccounts.AsNoTracking().Where(a => accountIds.Contains(a.Id)).ToDictionaryAsync(a => a.Id, a => a.Name, ct);

        // Taking the earliest tax-year start across all selected payments lets one history query
        // cover every slip's year to date.
        var earliest = payments.Min(p => SalaryTax.TaxYearStart(SalaryTax.TaxYearOf(p.PeriodMonth ?? p.PaymentDate)));

        var history = await db.SalaryPayments.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.JournalEntryId != null && employeeIds.Contains(p.EmployeeId)
                        && (p.PeriodMonth ?? p.PaymentDate) >= earliest)
            .Select(p => new
            {
                p.Id,
                p.EmployeeId,
                Month = p.PeriodMonth ?? p.PaymentDate,
                Taxable = p.TaxableAmount ?? p.GrossAmount,
                p.IncomeTax,
                p.CreatedOn,
            })
            .ToListAsync(ct);

        /* The slip reports each employee's running provident fund balance, built from every posted
         * salary that moved money into the fund. */
        var pfHistory = await db.SalaryPayments.AsNoTracking()
            .Where(p => p.CompanyId == companyId && !p.IsDeleted && p.JournalEntryId != null && employeeIds.Contains(p.EmployeeId)
                        && (p.PfEmployee > 0m || p.PfEmployer > 0m))
            .Select(p => new
            {
                p.EmployeeId,
                Month = p.PeriodMonth ?? p.PaymentDate,
                p.PfEmployee,
                p.PfEmployer,
                p.CreatedOn,
            })
            .ToListAsync(ct);

        /* A fund payout reduces the balance the employee reports, so the slip reflects the true amount. */
        var pfPayouts = await db.ProvidentFundPayouts.AsNoTracking()
            .Where(o => o.CompanyId == companyId && !o.IsDeleted && employeeIds.Contains(o.EmployeeId))
            .Select(o => new { o.EmployeeId, o.PaymentDate, o.EmployeeShare, o.EmployerShare })
            .ToListAsync(ct);

        /* Loan and advance balances are worked out as of each slip's pay date from the already-loaded
         * entries, so there is no per-payment query. */
        var loans = await db.EmployeeLoans.AsNoTracking()
            .Where(l => l.CompanyId == companyId && !l.IsDeleted && employeeIds.Contains(l.EmployeeId))
            .Select(l => new { l.EmployeeId, l.Kind, l.Entry, l.Date, l.Amount })
            .ToListAsync(ct);

        /* Recoveries taken from salary also reduce the balances. */
        var takenBack = await EmployeeLoanBook.RecoveriesAsync(db, companyId, employeeIds, ct);

        var company = await CompanyOptions.LoadAsync(db, companyId, ct);
        // Maps the company's configured pay items by id, so the employee's standing items can be
        // resolved for the tax projection.
        var byId = PayItems.Of(company.Payroll).ToDictionary(i => i.Id);

        // Attendance is keyed by employee and month, and the lookup when the slip is built uses
        // the same month expression.
        var attendanceMap = await SlipAttendances.LoadAsync(
            db, companyId, company.Attendance,
            employees.Values.ToList(),
            payments.Select(p => p.PeriodMonth ?? new DateTime(p.PaymentDate.Year, p.PaymentDate.Month, 1)).Distinct().ToList(),
            ct);

        var slips = new List<SalarySlipDto>();
        // Slips are ordered by employee code, or by the stored name when the employee is missing,
        // and then by pay date.
        foreach (var p in payments.OrderBy(p => employees.TryGetValue(p.EmployeeId, out var e) ? e.Code : p.EmployeeName).ThenBy(p => p.PaymentDate))
        {
            employees.TryGetValue(p.EmployeeId, out var emp);
            var month = p.PeriodMonth ?? new DateTime(p.PaymentDate.Year, p.PaymentDate.Month, 1);
            var yearStart = SalaryTax.TaxYearStart(SalaryTax.TaxYearOf(month));
            // Keeps this employee's rows from the start of the tax year through this month. In the
            // same month only rows created no earlier than this one are dropped, so of two June
            // payments the first slip leaves out the second.
            var historyRows = history.Where(h => h.EmployeeId == p.EmployeeId && h.Month >= yearStart && h.Month < month.AddMonths(1)
                                                 && (h.Month < month || h.CreatedOn <= p.CreatedOn)).ToList();
            // Opening taxable pay and tax count only when the employee's opening tax year is this
            // slip's tax year.
            var historicalTaxYear = emp is not null && emp.OpeningTaxYear == SalaryTax.TaxYearOf(month);

            var items = PayItems.ParseLines(p.ItemsJson);
            List<PayLine> earnings, deductions;
            if (items.Count > 0)
            {
                earnings = items.Where(l => l.IsAllowance).ToList();
                deductions = items.Where(l => !l.IsAllowance).ToList();
            }
            else
            {
                // Legacy payments only carried the totals, so the slip shows them on two lines.
                earnings = [];
                // For example, a gross of 60,000 with a bonus of 10,000 shows Salary 50,000 and
                // Bonus 10,000.
                if (p.GrossAmount - p.Bonus > 0m) earnings.Add(new PayLine(Guid.Empty, "Salary", PayItemKind.Allowance, true, null, p.GrossAmount - p.Bonus));
                if (p.Bonus > 0m) earnings.Add(new PayLine(Guid.Empty, "Bonus / Arrears", PayItemKind.Allowance, true, null, p.Bonus));

                deductions = [];
                // The statutory amounts are taken out here because they are added as their own
                // lines below. For example, deductions of 9,000 with tax 4,000, EOBI 500 and PF
                // 2,500 leave 2,000 of other deductions.
                var fixedDeductions = p.Deductions - p.IncomeTax - p.EobiEmployee - p.PfEmployee;
                if (fixedDeductions > 0m) deductions.Add(new PayLine(Guid.Empty, "Other Deductions", PayItemKind.Deduction, false, null, fixedDeductions));
            }
            // The statutory lines always show, whichever way the salary was built.
            if (p.IncomeTax > 0m) deductions.Add(new PayLine(Guid.Empty, "Income Tax (u/s 149)", PayItemKind.Deduction, false, null, p.IncomeTax));
            if (p.EobiEmployee > 0m) deductions.Add(new PayLine(Guid.Empty, "EOBI (employee share)", PayItemKind.Deduction, false, null, p.EobiEmployee));
            if (p.PfEmployee > 0m) deductions.Add(new PayLine(Guid.Empty, "Provident Fund (employee share)", PayItemKind.Deduction, false, null, p.PfEmployee));

            SlipPf? pf = null;
            // A fund summary appears when the employee is enrolled or this payment itself moved
            // money into the fund.
            if (emp is not null && (emp.PfApplies || p.PfEmployee + p.PfEmployer > 0m))
            {
                // The fund history is not limited to the tax year, so the balance covers all time.
                // Payouts count up to and including the pay date.
                var pfRows = pfHistory.Where(h => h.EmployeeId == p.EmployeeId
                                                  && (h.Month < month || (h.Month == month && h.CreatedOn <= p.CreatedOn))).ToList();
                var outs = pfPayouts.Where(o => o.EmployeeId == p.EmployeeId && o.PaymentDate <= p.PaymentDate).ToList();

                // For example, an opening share of 20,000, plus 12,000 contributed, minus a 5,000
                // payout, gives 27,000.
                var employeeBalance = emp.PfOpeningEmployee + pfRows.Sum(h => h.PfEmployee) - outs.Sum(o => o.EmployeeShare);
                var employerBalance = emp.PfOpeningEmployer + pfRows.Sum(h => h.PfEmployer) - outs.Sum(o => o.EmployerShare);

                pf = new SlipPf(p.PfEmployee, p.PfEmployer, employeeBalance, employerBalance);
            }

            SlipLoans? loanSummary = null;
            var given = loans.Where(l => l.EmployeeId == p.EmployeeId && l.Date <= p.PaymentDate).ToList();
            var back = takenBack.Where(x => x.EmployeeId == p.EmployeeId && (x.Month < month || (x.Month == month && x.CreatedOn <= p.CreatedOn))).ToList();
            // A repayment, Recovery or reversal entry counts against the balance, as do salary
            // recoveries. Example: 50,000 given, a 10,000 Recovery entry and 5,000 taken from
            // salary leave 35,000.
            decimal Balance(EmployeeLoanKind kind) => given.Where(l => l.Kind == kind).Sum(l => l.Entry is EmployeeLoanEntry.In or EmployeeLoanEntry.Recovery or EmployeeLoanEntry.Reversal ? -l.Amount : l.Amount)
                                                      - back.Sum(x => kind == EmployeeLoanKind.Loan ? x.Loan : x.Advance);
            // With no loan entries and no recoveries up to this slip, the loan summary stays null.
            if (given.Count > 0 || back.Count > 0)
                loanSummary = new SlipLoans(Balance(EmployeeLoanKind.Advance), Balance(EmployeeLoanKind.Loan));

            var runId = p.PayrollRunId;
            // With no matching run, paidFrom is null. A run without an account, or whose account
            // name is not found, falls back to Salaries Payable.
            runs.TryGetValue(runId ?? Guid.Empty, out var run);
            var paidFrom = run is null ? null
                : run.PaidFromAccountId is { } accountId && accountNames.TryGetValue(accountId, out var name) ? name : "Salaries Payable";

            // Both sums run from the start of the tax year through this payment, plus the opening
            // figures when they apply.
            var taxableThisMonth = historyRows.Sum(h => h.Taxable) + (historicalTaxYear ? emp!.OpeningTaxableSalary : 0m);
            var taxDeductedThisMonth = historyRows.Sum(h => h.IncomeTax) + (historicalTaxYear ? emp!.OpeningTaxDeducted : 0m);
            var daysInMonth = DateTime.DaysInMonth(month.Year, month.Month);
            var unpaidLeave = deductions.FirstOrDefault(d => d.ItemId == PayItems.UnpaidLeaveId);
            // For example, a 6,000 unpaid-leave deduction over 3 unpaid days gives 2,000 a day.
            // Without that line or without unpaid days the value is 0.
            var unpaidDayAmount = unpaidLeave is not null && p.UnpaidDays > 0m ? Math.Round(unpaidLeave.Amount / p.UnpaidDays, 2) : 0m;

            /* The tax memo projects the year: taxable pay so far plus the standing monthly taxable
             * salary for the months left, taxed on the current slabs. */
            SlipTax? tax = null;
            if (emp is not null)
            {
                // Only standing items with a positive amount that still exist in the company's pay
                // items are kept.
                var standing = PayItems.ParseStanding(emp.PayItemsJson)
                    .Where(s => s.Amount > 0m && byId.ContainsKey(s.ItemId))
                    .Select(s => PayItems.Line(byId[s.ItemId], s.Amount))
                    .ToList();
                // For example, basic 100,000 plus allowances 20,000, plus 5,000 of tax-affecting
                // standing allowances, minus 2,000 of tax-affecting standing deductions, gives
                // 123,000. A negative result is floored at 0.
                var monthlyExtra = Math.Max(0m, emp.BasicSalary + emp.MonthlyAllowances
                                   + standing.Where(s => s.IsAllowance && s.AffectsTax).Sum(s => s.Amount)
                                   - standing.Where(s => !s.IsAllowance && s.AffectsTax).Sum(s => s.Amount));
                // One month is taken off MonthsLeft, since this slip's month is already inside the
                // year-to-date sum.
                var monthsLeft = SalaryTax.MonthsLeft(month) - 1;
                var taxApplies = emp.IncomeTaxApplies && company.Payroll.UseIncomeTax;
                var annualTaxableThisMonth = taxableThisMonth + monthlyExtra * monthsLeft;
                // Tax is 0 unless both the employee and the company have income tax switched on.
                // The remaining amount is the annual tax less tax already deducted, floored at 0.
                // For example, 240,000 less 80,000 leaves 160,000.
                var annualTax = taxApplies ? SalaryTax.AnnualTax(annualTaxableThisMonth, SalaryTax.CurrentSlabs) : 0m;
                tax = new SlipTax(taxApplies, annualTaxableThisMonth, annualTax,
                    Math.Max(0m, annualTax - taxDeductedThisMonth), monthsLeft);
            }

            // When the employee is missing, the code is empty, the name comes from the payment,
            // and the employee details are null. EOBI shows as Registered only when it applies.
            slips.Add(new SalarySlipDto(
                p.Id, p.DocumentNumber, p.EmployeeId,
                emp?.Code ?? "", emp?.Name ?? p.EmployeeName, emp?.Designation, emp?.Cnic, emp?.JoinedOn,
                month, p.PaymentDate,
                run?.Number, paidFrom,
                earnings, deductions,
                p.UnpaidDays, taxableThisMonth, taxDeductedThisMonth, SalaryTax.TaxYearOf(month),
                daysInMonth, unpaidDayAmount,
                attendanceMap.GetValueOrDefault((p.EmployeeId, month)),
                tax,
                emp?.Email,
                emp is null ? null : new SlipEmployee(emp.Department, emp.Phone, emp.BankAccount, emp.EobiApplies ? "Registered" : null),
                pf,
                loanSummary));
        }

        // The slips come back in the employee and pay-date order set by the loop.
        return Result.Success<IReadOnlyList<SalarySlipDto>>(slips);
    }
}
