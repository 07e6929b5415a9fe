/*
 * Holds the closed-up-to date, an approval switch that defaults to on, and a timestamped log of
 * closing actions.
 */
namespace Lornelor.Application.Features.Accounting;

public sealed record MonthClosingOptions
{
    public DateTime? ClosedUpTo { get; init; }
    public bool AskApproval { get; init; } = true;
    public List<MonthClosingStep> History { get; init; } = [];
}

public sealed record MonthClosingStep(DateTime At, string By, string Action);
