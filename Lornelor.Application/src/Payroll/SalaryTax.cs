using Lornelor.Application.Features.Vouchers;

namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// The payroll arithmetic, and the one place it lives.
///
/// A job holder's year runs July to June. Tax is worked each month from what the employee has
/// drawn this tax year, this month's pay, and the usual pay for the months still to come: the
/// annual tax at that total, less the tax already deducted, spread evenly over the months that
/// remain.
///
/// Pure, so the arithmetic is tested without a database, and so the calculator and the salary slip
/// run the *same* arithmetic — one shows the working, the other applies it.
/// </summary>
public static class SalaryTax
{
    /// <summary>
    /// The salary slabs the tax is worked from — the maintained salary rate card, with the statutory
    /// rates as the fallback until a year sets its own.
    /// </summary>
    public static IReadOnlyList<SalarySlab> CurrentSlabs
    {
        get
        {
            var slabs = WhtRateCard.Current.SalarySlabs;
            // A rate card with no salary slabs, or none at all, falls back to the statutory slabs
            // rather than taxing at nothing.
            return slabs is { Count: > 0 } ? slabs : DefaultSlabs;
        }
    }

    /// <summary>
    /// The salary slabs the law sets, used when no rate card says otherwise. These are the job
    /// holder's slabs, not the withholding-on-salary ones.
    /// </summary>
    public static IReadOnlyList<SalarySlab> DefaultSlabs { get; } =
    [
        new() { From = 0, Fixed = 0, Rate = 0 },
        new() { From = 600_000, Fixed = 0, Rate = 1 },
        new() { From = 1_200_000, Fixed = 6_000, Rate = 11 },
        new() { From = 2_200_000, Fixed = 116_000, Rate = 20 },
        new() { From = 3_200_000, Fixed = 316_000, Rate = 25 },
        new() { From = 4_100_000, Fixed = 541_000, Rate = 29 },
        new() { From = 5_600_000, Fixed = 976_000, Rate = 32 },
        new() { From = 7_000_000, Fixed = 1_424_000, Rate = 35 },
    ];

    /// <summary>The tax on an annual salary by the graduated rates.</summary>
    public static decimal AnnualTax(decimal taxable, IReadOnlyList<SalarySlab> slabs)
    {
        // The slab is the highest one starting strictly below the salary, whatever order the list
        // is in, and at zero or below there is no tax. At 1,500,000 the default slabs give 6,000 +
        // 300,000 × 11% = 39,000.
        var slab = slabs.Where(s => taxable > s.From).OrderBy(s => s.From).LastOrDefault();
        return slab == null
            ? 0
            : Math.Round(slab.Fixed + ((taxable - slab.From) * slab.Rate / 100m), 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>The tax year a month falls in — July to June, so 1 July 2026 is tax year 2027.</summary>
    public static int TaxYearOf(DateTime month) => month.Month < 7 ? month.Year : month.Year + 1;

    /// <summary>The first day of a tax year — tax year 2027 starts on 1 July 2026.</summary>
    public static DateTime TaxYearStart(int taxYear) => new(taxYear - 1, 7, 1);

    /// <summary>The months of the tax year left in it <i>including</i> this one — July is 12,
    /// December 7, June 1. The instalment is the tax spread over these.</summary>
    public static int MonthsLeft(DateTime month) =>
        month.Month < 7 ? 6 - month.Month + 1 : 12 - (month.Month - 7);

    /// The whole working for a month of an employee on the payroll.
    public static SalaryWorking Work(
        DateTime month,
        decimal monthlySalary,
        decimal bonus,
        bool includesSalary,
        decimal paidToDate,
        decimal taxToDate,
        bool incomeTaxApplies,
        bool eobiApplies,
        decimal otherDeductions,
        PayrollOptions options,
        IReadOnlyList<SalarySlab> slabs)
    {
        // The working reports the month as its first day, so the day and time are dropped.
        month = new DateTime(month.Year, month.Month, 1);

        // If this month's salary is already paid, a further run taxes only the bonus, but the
        // usual salary still counts for the months ahead.
        var thisTaxable = (includesSalary ? monthlySalary : 0) + bonus;
        var (left, taxableToDate, annualTax, taxForMonth, instalment) =
            MonthTax(month, monthlySalary, thisTaxable, paidToDate, taxToDate, incomeTaxApplies, slabs);
        // A bonus-only run takes no EOBI, so EOBI comes only with the salary run.
        var (eobiEarned, eobiEmployer) = Eobi(options, eobiApplies && includesSalary);

        // The income tax taken in a month can never exceed the pay left once EOBI and any other
        // deduction the slip takes are out of it, so the instalment is held to that.
        var otherDeductionsEarned = Math.Max(0, otherDeductions);
        // An instalment of 5,000 against a bonus-only run of 3,000 takes 3,000. Pay already used
        // up by deductions takes none.
        var taxInstalment = Math.Min(instalment, Math.Max(0, thisTaxable - eobiEarned - otherDeductionsEarned));
        return new SalaryWorking(
            Month: month,
            TaxYear: TaxYearOf(month),
            MonthlySalary: monthlySalary,
            Bonus: bonus,
            IncludesSalary: includesSalary,
            PaidToDate: paidToDate,
            TaxToDate: taxToDate,
            MonthsLeft: left,
            ProjectedAnnual: taxableToDate,
            AnnualTax: annualTax,
            RemainingTax: taxForMonth,
            IncomeTax: taxInstalment,
            EobiEmployee: eobiEarned,
            EobiEmployer: eobiEmployer,
            OtherDeductions: otherDeductionsEarned);
    }

    /// The tax side of a month from its figures — the months left in the tax year, the tax on what
    /// the employee will have drawn, and the month's share of it. What the parts share; the whole
    /// and the recalculation agree only because they both call this.
    public static (int Left, decimal TaxableToDate, decimal AnnualTax, decimal TaxForMonth, decimal Instalment)
        MonthTax(
            DateTime month,
            decimal usualTaxable,
            decimal thisTaxable,
            decimal paidToDate,
            decimal taxToDate,
            bool incomeTaxApplies,
            IReadOnlyList<SalarySlab> slabs)
    {
        var left = MonthsLeft(month);
        // This is drawn so far, plus this month, plus the usual pay for each month after it. In
        // December (7 left), at 100,000 a month with 500,000 drawn: 500,000 + 100,000 + 6 ×
        // 100,000 = 1,200,000, which the default slabs tax at 6,000.
        var taxableToDate = paidToDate + thisTaxable + usualTaxable * (left - 1);
        var annualTax = incomeTaxApplies ? AnnualTax(taxableToDate, slabs) : 0m;
        // Tax already deducted beyond the year's figure gives no negative instalment, so nothing
        // is refunded here.
        var taxForMonth = Math.Max(0, annualTax - taxToDate);
        // MonthsLeft is never below 1, so the division never meets zero. With 3,500 still due and
        // 7 months left, the instalment is 500.
        var instalment = incomeTaxApplies ? Math.Round(taxForMonth / left, 0, MidpointRounding.AwayFromZero) : 0m;
        return (left, taxableToDate, annualTax, taxForMonth, instalment);
    }

    /// The month's provident fund — employee's, and the employer's on the side — on the basic pay
    /// earned. Nothing when the employee carries no fund, or the company has the provident fund off.
    public static (decimal Employee, decimal Employer) Pf(
        PayrollOptions options, decimal basicEarned, bool applies) =>
        applies && basicEarned > 0
            ? (
                Math.Round(basicEarned * options.PfEmployeePercent / 100, 0, MidpointRounding.AwayFromZero),
                Math.Round(basicEarned * options.PfEmployerPercent / 100, 0, MidpointRounding.AwayFromZero))
            : (0, 0);

    /// The month's EOBI, the two sides. Both zero when the company runs no EOBI or the employee does
    /// not carry it.
    public static (decimal Employee, decimal Employer) Eobi(PayrollOptions options, bool applies) =>
        applies
            ? (
                Math.Round(options.EobiWage * options.EobiEmployeePercent / 100, 0, MidpointRounding.AwayFromZero),
                Math.Round(options.EobiWage * options.EobiEmployerPercent / 100, 0, MidpointRounding.AwayFromZero))
            : (0, 0);
}
