namespace Lornelor.Application.Features.Payroll;

/// <summary>
/// Gratuity position of one employee — Earned, Provided and what is still ToProvide.
/// </summary>
public sealed record GratuityRowDto(
    Guid EmployeeId, string Code, string Name, bool IsActive,
    DateTime? JoinedOn, decimal ServiceYears, decimal CountedYears,
    decimal MonthlyBasis, decimal Payable, decimal Earned, decimal Provided)
{
    /// <summary>
    /// Not clamped at zero, so over-provision gives a negative figure: Earned 9,000 and Provided
    /// 9,500 give -500.
    /// </summary>
    public decimal ToProvide => Earned - Provided;
}

/// <summary>One row of the gratuity sub-ledger with its running balance.</summary>
public sealed record GratuityLedgerLine(
    Guid EntryId, DateTime Date, Lornelor.Domain.Entities.GratuityEntryKind Kind,
    string Description, decimal Amount, decimal Balance);
