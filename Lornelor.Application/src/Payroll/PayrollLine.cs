using System.Text.Json.Serialization;
namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// The pay for one person for one month. This same record is what the payroll
/// screen displays and what gets saved, so the screen can never show a figure
/// the money did not move on.
/// </summary>
public sealed record PayrollLine
{
    public Guid EmployeeId { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Designation { get; init; }

    /// <summary>Whether this person's pay is computed. A contractor or an inactive person is off.</summary>
    public bool IncludesSalary { get; init; } = true;

    public decimal Basic { get; init; }
    public decimal FixedAllowances { get; init; }
    /// <summary>Days actually taken this month, leave plus approved absence.</summary>
    public decimal UnpaidDays { get; init; }

    /// <summary>
    /// The salary actually deducted for unpaid days: the daily share multiplied
    /// out in decimal, then held to the cent exactly once.
    /// </summary>
    public decimal UnpaidAmount { get; init; }

    /// <summary>
    /// The detailed pay components, basic and the individual allowances. The one
    /// allowance entered on the person as a lump is not here: the combined
    /// allowance holds it, so counting it again would pay it twice.
    /// </summary>
    public IReadOnlyList<PayLine> Items { get; init; } = [];

    /// <summary>Every allowance kept for this person.</summary>
    public decimal Allowances { get; init; }

    /// <summary>The salary taken for the days not worked.</summary>
    public decimal SalaryCuts { get; init; }

    /// <summary>Everything withheld that is not tax, EOBI or provident fund: loan, fine.</summary>
    public decimal Recoveries { get; init; }
    /// <summary>
    /// IsPaid reads this, so a gross of zero or less marks the line unpaid.
    /// </summary>
    public decimal GrossPay { get; init; }

    /// <summary>The income tax is worked on, before tax itself.</summary>
    public decimal Taxable { get; init; }

    /// <summary>
    /// Tax for the year measured at all-gross, less the months already taxed,
    /// so the tax lands evenly by the time the year is out.
    /// </summary>
    public decimal IncomeTax { get; init; }

    /// <summary>The employee's EOBI contribution, in rupees.</summary>
    public decimal EobiEmployee { get; init; }

    /// <summary>
    /// The monthly share the employer pays by law. The register and the pay
    /// slip both carry this as their own cost, though no salary disburses it.
    /// </summary>
    public decimal EobiEmployer { get; init; }

    public decimal PfEmployee { get; init; }
    public decimal PfEmployer { get; init; }
    public decimal Net { get; init; }

    /// <summary>Net paid in months already finished this financial year.</summary>
    public decimal PaidToDate { get; init; }
    public decimal TaxToDate { get; init; }
    public int MonthsLeft { get; init; }
    /// <summary>What the rest of the year will come to at this month's gross.</summary>
    public decimal ProjectedAnnual { get; init; }
    /// <summary>Projected income pushed through the tax schedule, credits applied.</summary>
    public decimal AnnualTax { get; init; }

    /// <summary>Months this tax year on which no salary was paid at all.</summary>
    public int MissingMonths { get; init; }

    /// <summary>Why no pay line could be built for this person, if none could.</summary>
    public string? Problem { get; init; }

    /// <summary>
    /// What the payroll ledger says for this person and this month, so the
    /// screen can show the difference rather than describe it. Absent when
    /// nothing from HR sits between the two figures.
    /// </summary>
    public string? Note { get; init; }

    /// <summary>The salary entry this line was saved as, so it can be paid and unpaid.</summary>
    public Guid? SalaryPaymentId { get; init; }

    /// <summary>
    /// Derived figures are left out of the JSON and worked out again from the stored fields, so a
    /// saved record cannot carry a total that disagrees with its parts. Earnings is before salary
    /// cuts: basic 50,000 and allowances 10,000 give 60,000.
    /// </summary>
    [JsonIgnore]
    public decimal Earnings => Basic + Allowances;

    /// <summary>
    /// Only the employee's own shares are summed here. EobiEmployer and PfEmployer stay out because
    /// they are the employer's cost. For example, cuts of 1,000, recoveries of 500, tax of 2,000,
    /// EOBI of 370 and PF of 1,500 total 5,370.
    /// </summary>
    [JsonIgnore]
    public decimal TotalDeductions => SalaryCuts + Recoveries + IncomeTax + EobiEmployee + PfEmployee;

    /// <summary>This line reduced back to what it was built from.</summary>
    [JsonIgnore]
    public PayrollLineInput Input => new(EmployeeId, IncludesSalary, UnpaidDays, Items);

    /// <summary>
    /// Paid status is read from the figures, not from SalaryPaymentId. A line counts as paid only
    /// when gross is above zero and no problem was recorded, so a zero-gross or failed line is
    /// never paid.
    /// </summary>
    [JsonIgnore]
    public bool IsPaid => GrossPay > 0m && Problem is null;
}
