namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// The date range the accounts are kept for, with the date up to which the books are closed, if any.
/// </summary>
public record AccountingPeriodDto(DateTime Start, DateTime End, string Name, DateTime? ClosedUntil);
