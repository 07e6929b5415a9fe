namespace Lornelor.Application.Features.Payroll;

using Lornelor.Domain.Entities;

/// <summary>
/// Works out one employee's pay. Pure - no database - so it is easy to see and to trust.
/// </summary>
public static class PayrollCalculator
{
    /// <summary>One employee's pay for one month.</summary>
    static internal PayrollLine Work(
        Employee e,
        PayrollLineInput input,
        PayHistory h,
        IReadOnlyList<PayItem> items,
        PayrollOptions options,
        IReadOnlyList<SalarySlab> slabs,
        // The month being paid, taken as the 1st of it.
        DateTime month)
    {
        // The day and time are dropped so the day count and the tax month both key on the month
        // alone.
        month = new DateTime(month.Year, month.Month, 1);

        // Duplicate item Ids would throw here.
        var byId = items.ToDictionary(i => i.Id);

        // 1. The month's pay: the table lines, then the rest of the roster's standing pay.
        var lines = input.Items
            .Where(l => l.Amount > 0)
            .Select(l => byId.TryGetValue(l.ItemId, out var i) ? PayItems.Line(i, Math.Round(l.Amount, 2)) : l with { Amount = Math.Round(l.Amount, 2) })
            .ToList();

        // Standing pay feeds only the day rate and the roster's taxable pay, never this month's
        // gross. Items that are gone or have no amount are skipped.
        var standing = PayItems.ParseStanding(e.PayItemsJson)
            .Where(s => byId.ContainsKey(s.ItemId) && s.Amount > 0)
            .Select(s => PayItems.Line(byId[s.ItemId], s.Amount))
            .ToList();

        var includesSalary = input.IncludesSalary;

        var basic = includesSalary ? e.BasicSalary : 0m;
        var allowances = includesSalary ? e.MonthlyAllowances : 0m;

        // 2. Unpaid leave cuts salary only. The day rate counts Basic, allowances and the
        //    roster's allowance items.
        var daysInMonth = DateTime.DaysInMonth(month.Year, month.Month);
        // Without salary no leave is cut. The days are held between 0 and the days in the month.
        var unpaidDays = includesSalary
            ? Math.Clamp(input.UnpaidDays, 0m, daysInMonth)
            : 0m;
        // With a rate of 31,000 in a 31-day month, 2.5 unpaid days cost 2,500, rounded to whole
        // units away from zero.
        var rate = e.BasicSalary + e.MonthlyAllowances
                   + standing.Where(s => s.IsAllowance).Sum(s => s.Amount);
        var unpaid = unpaidDays > 0
            ? Math.Round(rate / daysInMonth * unpaidDays, 0, MidpointRounding.AwayFromZero)
            : 0m;

        // 3. Gross.
        var allowanceTotal = allowances + lines
            .Where(l => l.IsAllowance)
            .Sum(l => l.Amount);

        // These cuts lower both gross and taxable pay. Deductions that do not affect tax are
        // recoveries instead.
        var deductionTotal = unpaid + lines
            .Where(l => !l.IsAllowance && l.AffectsTax)
            .Sum(l => l.Amount);

        // Recoveries: taken off the net, not off the taxable pay.
        var untaxed = lines
            .Where(l => !l.IsAllowance && !l.AffectsTax)
            .Sum(l => l.Amount);

        var gross = basic + allowanceTotal - deductionTotal;

        // Gross counts every allowance item, but taxable pay counts only those that affect tax,
        // and it never goes below 0.
        var taxable = Math.Max(0,
            basic + allowances + lines.Where(l => l.IsAllowance && l.AffectsTax).Sum(l => l.Amount)
                  - deductionTotal);

        // The roster's taxable pay for a month, from the standing pay alone.
        var rosterTaxable = Math.Max(0,
            e.BasicSalary + e.MonthlyAllowances
            + standing.Where(s => s.IsAllowance && s.AffectsTax).Sum(s => s.Amount)
            - standing.Where(s => !s.IsAllowance && s.AffectsTax).Sum(s => s.Amount));

        // 4. Tax and deductions. The tax brackets are passed in.
        var (left, annualTaxable, annualTax, _, monthTax) = SalaryTax.MonthTax(
            month, rosterTaxable, taxable, h.PaidToDate, h.TaxToDate,
            e.IncomeTaxApplies && options.UseIncomeTax, slabs);

        var (eobiEmp, eobiEr) = SalaryTax.Eobi(options, e.EobiApplies && options.UseEobi && includesSalary);

        // Provident Fund comes off Basic salary alone.
        var basicForDeductions = unpaidDays > 0
            ? Math.Round(basic * (daysInMonth - unpaidDays) / daysInMonth, 2)
            : basic;

        var (pfEmp, pfEr) = SalaryTax.Pf(options, basicForDeductions, e.PfApplies && options.UsePf && includesSalary);

        // 5. Net. The month's tax can never be more than what is left of the pay.
        var incomeTax = Math.Min(monthTax, Math.Max(0, gross - eobiEmp - pfEmp - untaxed));

        var net = gross - incomeTax - eobiEmp - pfEmp - untaxed;

        // 6. Can it be paid?
        string? problem = null;
        string? note = null;

        // The first matching check wins, and a line carries either a problem or a note, never
        // both.
        if (includesSalary && h.SalaryPaid)
            problem = $"The salary for {month:MMMM yyyy} is paid already. Untick \"Salary\" to pay only a bonus or arrears.";
        else if (gross < 0)
            problem = "Unpaid leave and fines are more than the pay.";
        else if (net < 0)
            problem = "The deductions are more than the pay.";
        else if (gross == 0)
            note = includesSalary
                ? "Nothing to pay."
                : $"Salary for {month:MMMM yyyy} paid already: add a bonus or arrears with +, or leave out.";
        else if (includesSalary && h.MissingMonths > 0)
            note = $"{h.MissingMonths} earlier month(s) of this tax year have no salary in LORNELOR: enter them under Employees › Earlier this tax year, or the tax comes out too low.";

        return new PayrollLine
        {
            EmployeeId = e.Id,
            Code = e.Code,
            Name = e.Name,
            Designation = e.Designation,
            IncludesSalary = includesSalary,

            Basic = basic,
            FixedAllowances = allowances,
            UnpaidDays = unpaidDays,
            UnpaidAmount = unpaid,
            Items = lines,

            Allowances = allowanceTotal,
            SalaryCuts = deductionTotal,
            Recoveries = untaxed,
            GrossPay = gross,
            Taxable = taxable,

            IncomeTax = incomeTax,

            EobiEmployee = eobiEmp,
            EobiEmployer = eobiEr,
            PfEmployee = pfEmp,
            PfEmployer = pfEr,

            Net = net,

            PaidToDate = h.PaidToDate,
            TaxToDate = h.TaxToDate,
            MonthsLeft = left,
            ProjectedAnnual = annualTaxable,
            AnnualTax = annualTax,

            MissingMonths = includesSalary ? h.MissingMonths : 0,
            Problem = problem,
            Note = note,
        };
    }

    /// <summary>The rows a payslip prints, in order: basic salary, allowances, the allowance items, unpaid leave, then the deductions.</summary>
    public static IReadOnlyList<PayLine> SlipLines(PayrollLine l)
    {
        var rows = new List<PayLine>();

        // Empty amounts print no row. Guid.Empty marks rows that are not pay items.
        if (l.Basic > 0)
            rows.Add(new PayLine(Guid.Empty, "Basic Salary", PayItemKind.Allowance, true, null, l.Basic));
        if (l.FixedAllowances > 0)
            rows.Add(new PayLine(Guid.Empty, "Allowances", PayItemKind.Allowance, true, null, l.FixedAllowances));

        rows.AddRange(l.Items.Where(i => i.IsAllowance));
        // The format shows at most one decimal place, so 1.5 days prints as "1.5 days".
        if (l.UnpaidAmount > 0)
            rows.Add(new PayLine(PayItems.UnpaidLeaveId, $"Unpaid Leave ({l.UnpaidDays:0.#} day{(l.UnpaidDays == 1 ? "" : "s")})",
                PayItemKind.Deduction, true, null, l.UnpaidAmount));
        rows.AddRange(l.Items.Where(i => !i.IsAllowance));

        return rows;
    }
}
