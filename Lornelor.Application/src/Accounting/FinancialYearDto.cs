/*
 * Carries one financial year's end, net profit, closing date and reopening state.
 */
namespace Lornelor.Application.Features.Accounting;

public record FinancialYearDto(
    Guid Id,
    DateTime YearEnd,
    decimal NetProfit,
    DateTime ClosedOn,
    bool IsReopened,
    DateTime? ReopenedOn,
    bool CanReopen);
