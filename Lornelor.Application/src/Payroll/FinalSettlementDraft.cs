namespace Lornelor.Application.Features.Payroll;

/// <summary>The component keys a settlement is built from.</summary>
public static class SettlementParts
{
    public const string Salary = "salary";
    public const string Leave = "leave";
    public const string Gratuity = "gratuity";
    public const string Pf = "pf";
    public const string OtherAddition = "other-add";

    public const string Advances = "advances";
    public const string Notice = "notice";
    public const string Tax = "tax";
    public const string OtherDeduction = "other-deduct";

    public static readonly string[] Additions = [Salary, Leave, Gratuity, Pf, OtherAddition];
    /// <summary>
    /// Deductions stay positive, e.g. salary 50,000 plus leave 10,000 less advances 15,000 gives a
    /// Net of 45,000.
    /// </summary>
    public static readonly string[] Deductions = [Advances, Notice, Tax, OtherDeduction];
    /// <summary>
    /// The match is exact and case-sensitive; any other key, including an unknown one, is not a
    /// deduction.
    /// </summary>
    public static bool IsDeduction(string key) => Deductions.Contains(key);
}

/// <summary>One line of a settlement. Net = additions − deductions, so a deduction is still
/// carried as a positive amount with <see cref="IsDeduction"/> saying which side it reduces.</summary>
public sealed record SettlementLine(
    string Key,
    string Title,
    decimal Amount,
    bool IsDeduction,
    string? Hint = null,
    bool Proposed = true);

/// <summary>What is owed an employee who is leaving, worked out to the date they stop working
/// — the salary paid through that date, the leave and gratuity that accrued, the PF held, less
/// anything recovered.</summary>
public sealed record FinalSettlementDraft(
    Guid EmployeeId,
    string Code,
    string Name,
    DateTime? JoinedOn,
    DateTime LeavingDate,
    IReadOnlyList<SettlementLine> Lines,
    decimal LeaveDays,
    decimal GratuityProvided,
    decimal PfBalance,
    decimal Owed,
    bool PfInTrust)
{
    /// <summary>The additions less the deductions.</summary>
    public decimal Net => Lines.Sum(l => l.IsDeduction ? -l.Amount : l.Amount);
}
