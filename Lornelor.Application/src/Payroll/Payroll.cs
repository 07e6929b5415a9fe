namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// One salary bracket, starting at From.
/// </summary>
public sealed record SalarySlab
{
    public decimal From { get; init; }
    public decimal Fixed { get; init; }
    public decimal Rate { get; init; }
}

/// <summary>
/// A company's pay rules — each one is a percentage that varies by regulator, so they are
/// settings, not constants.
/// </summary>
public sealed record PayrollOptions
{
    /// <summary>
    /// Maximum monthly wage a worker counts for in the social-security contribution.
    /// NOT a cap on pay — wages above it are contributed on it, no more.
    /// </summary>
    public decimal EobiWage { get; init; } = 37000;
    /// <summary>Worker's share of the social-security contribution, as a percentage of the wage (default 1).</summary>
    public decimal EobiEmployeePercent { get; init; } = 1;
    /// <summary>Employer's share of the social-security contribution, as a percentage of the wage (default 5).</summary>
    public decimal EobiEmployerPercent { get; init; } = 5;
    /// <summary>Registered and contributing to social security — off means no worker's share (default on).</summary>
    public bool UseEobi { get; init; } = true;
    /// <summary>Whether the company withholds income tax.</summary>
    public bool UseIncomeTax { get; init; } = true;

    /// <summary>True when the company runs a registered provident fund — off means no PF at all.</summary>
    public bool UsePf { get; init; } = false;
    /// <summary>Worker's share of the provident-fund contribution, as a percentage of pay (default 8.33).</summary>
    public decimal PfEmployeePercent { get; init; } = 8.33m;
    /// <summary>Employer's share of the provident-fund contribution, as a percentage of pay (default 8.33).</summary>
    public decimal PfEmployerPercent { get; init; } = 8.33m;
    /// <summary>
    /// Whether the fund is held in trust. Linked to <see cref="UsePf"/>: off means no PF at all,
    /// not a trust fund.
    /// </summary>
    public bool PfHeldInTrust { get; init; } = true;
    /// <summary>The bank account code provident-fund payments are made from when no account is chosen.</summary>
    public string BankAccountCode { get; init; } = "1102001";
    /// <summary>Provident-fund payments need their financial period verified first.</summary>
    public bool RequirePeriodVerified { get; init; }
    /// <summary>The fund's running total of payments made outside payroll runs; null until the first.</summary>
    public decimal? ProvidentFundBalance { get; init; }

    /// <summary>Manual allowance and deduction lines, each with its own percentage and cap.</summary>
    public IReadOnlyList<PayItem> Items { get; init; } = [];
    /// <summary>
    /// The year/payday and leave entitlements.
    /// </summary>
    public LeaveOptions Leave { get; init; } = new();

    /// <summary>Gratuity settings.</summary>
    public GratuityOptions Gratuity { get; init; } = new();
}

/// <summary>Leave settings: the year and the per-type entitlements.</summary>
public sealed record LeaveOptions
{
    /// <summary>The month the leave year starts in (1 = January).</summary>
    public int YearStartMonth { get; init; } = 1;

    /// <summary>The leave types and their entitlements; null = the built-in sets.</summary>
    public List<LeaveType>? Types { get; init; }

    /// <summary>Every type — the built-ins plus any the company added.</summary>
    public IReadOnlyList<LeaveType> AllTypes => Types ?? LeaveType.Defaults;

    /// <summary>Start date of the leave year that contains <paramref name="date"/>.</summary>
    public DateTime YearOf(DateTime date)
    {
        // Clamped so an out-of-range setting never throws from the DateTime constructor: 0 or less
        // reads as January, 13 or more as December.
        var start = Math.Clamp(YearStartMonth, 1, 12);
        // A date on or after the start month belongs to the year starting this calendar year, and
        // an earlier date to the year starting last year. With a July start, a March date gives 1
        // July of the year before, and a July date gives 1 July of its own year. The time of day
        // is dropped.
        return new DateTime(date.Month >= start ? date.Year : date.Year - 1, start, 1);
    }
}
