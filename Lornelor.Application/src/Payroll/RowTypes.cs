namespace Lornelor.Application.Features.Payroll;

/// <summary>A configurable leave category (named types — Annual, Casual, Sick…).
/// The fixed built-in set only seeds the defaults (configurable records, not enums).
/// <see cref="Paid"/> marks paid leave; carry-forward/encash govern how year-end balances roll.</summary>
public sealed record LeaveType
{
    /// <summary>
    /// Each new instance gets a fresh Guid, and record equality compares Id, so two otherwise
    /// identical types are never equal.
    /// </summary>
    public System.Guid Id { get; init; } = System.Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    public decimal DaysPerYear { get; init; }
    /// <summary>
    /// Paid defaults to true; of the defaults only Unpaid sets it false.
    /// </summary>
    public bool Paid { get; init; } = true;
    /// <summary>Max days carried to the next leave year; 0 = nothing carried (use/lose).</summary>
    public decimal CarryForwardMax { get; init; }
    public bool Encashable { get; init; }
    public bool IsActive { get; init; } = true;

    /// <summary>
    /// The seeded types use fixed Ids so they keep the same identity every time the defaults are
    /// built, unlike the per-instance Id default.
    /// </summary>
    public static readonly System.Guid AnnualId = new("7b1e2c50-0a4d-4c1e-9a10-000000000301");
    public static readonly System.Guid CasualId = new("7b1e2c50-0a4d-4c1e-9a10-000000000302");
    public static readonly System.Guid SickId = new("7b1e2c50-0a4d-4c1e-9a10-000000000303");
    public static readonly System.Guid UnpaidId = new("7b1e2c50-0a4d-4c1e-9a10-000000000304");

    /// <summary>Start-here suggestions (common Pakistan practice): Annual 14 with carry-forward &amp;
    /// encashment, Casual 10, Sick 8, Unpaid 0.</summary>
    public static System.Collections.Generic.IReadOnlyList<LeaveType> Defaults { get; } =
    [
        new() { Id = AnnualId, Name = "Annual", DaysPerYear = 14, CarryForwardMax = 14, Encashable = true },
        new() { Id = CasualId, Name = "Casual", DaysPerYear = 10 },
        new() { Id = SickId, Name = "Sick", DaysPerYear = 8 },
        new() { Id = UnpaidId, Name = "Unpaid", DaysPerYear = 0, Paid = false }
    ];
}

/// <summary>Gratuity formula parameters (Pakistan: last basic × 30 days/year, &gt; 1 year).
/// Defaults follow Pakistan practice; every number is overridable. The accrual mode is either
/// monthly provision or year-end lump.</summary>
public sealed record GratuityOptions
{
    public decimal DaysPerYear { get; init; } = 30;
    public decimal MinYears { get; init; } = 1;
    /// <summary>Formula basis: last gross (true) or last basic (false). Organisations differ on
    /// whether allowances are gratuity-liable — configurable, default basic.</summary>
    public bool OnGross { get; init; }
    public int RoundUpMonths { get; init; } = 6;
    public bool MonthlyProvision { get; init; } = true;
}

/// <summary>
/// A monthly salary working: the month's salary and bonus, the year-to-date pay and tax, the projected
/// annual income and the progressive tax it implies (<see cref="AnnualTax"/>), and the month's deductions.
/// <para><paramref name="IncludesSalary"/> is false for a bonus-only month, where no monthly salary
/// is counted in the gross.</para>
/// </summary>
public sealed record SalaryWorking(
    System.DateTime Month,
    int TaxYear,
    decimal MonthlySalary,
    decimal Bonus,
    bool IncludesSalary,
    decimal PaidToDate,
    decimal TaxToDate,
    int MonthsLeft,
    decimal ProjectedAnnual,
    decimal AnnualTax,
    decimal RemainingTax,
    decimal IncomeTax,
    decimal EobiEmployee,
    decimal EobiEmployer,
    decimal OtherDeductions)
{
    public int MissingMonths { get; init; }

    /// <summary>
    /// The employer EOBI share is deliberately left out of Deductions, so it never lowers Net. When
    /// IncludesSalary is false only the bonus counts: salary 100,000 and bonus 50,000 give a Gross
    /// of 50,000.
    /// </summary>
    public decimal Gross => (IncludesSalary ? MonthlySalary : 0m) + Bonus;
    public decimal Deductions => IncomeTax + EobiEmployee + OtherDeductions;
    /// <summary>
    /// Nothing clamps Net, so it goes negative when deductions exceed Gross.
    /// </summary>
    public decimal Net => Gross - Deductions;
}
