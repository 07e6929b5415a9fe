/*
 * Declares a tax summary for salary slips and a MediatR query that returns slips, optionally
 * narrowed by month, run or payment ids.
 */
using Lornelor.Application.Common;

namespace Lornelor.Application.Features.Payroll;

public sealed record SlipTax(
    bool Applies, decimal ExpectedYearTaxable, decimal YearTax,
    decimal RemainingTax, int MonthsAfter)
{
    /// <summary>
    /// Splits the remaining tax evenly over the months left, rounded to whole units (1000 over 3
    /// gives 333); zero months returns 0 instead of dividing.
    /// </summary>
    public decimal PerMonthAfter => MonthsAfter > 0
        ? Math.Round(RemainingTax / MonthsAfter, 0, MidpointRounding.AwayFromZero)
        : 0m;
}

public sealed record GetSalarySlipsQuery(DateTime? Month = null, Guid? RunId = null, IReadOnlyList<Guid>? PaymentIds = null)
    : MediatR.IRequest<Result<IReadOnlyList<SalarySlipDto>>>;
