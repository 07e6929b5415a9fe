/*
 * Defines the year-end preview query, which returns its preview wrapped in a Result.
 */
using Lornelor.Application.Common;
using MediatR;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// The stock fields default to zero and null, so previews without closing stock can omit them.
/// </summary>
public record YearEndPreviewDto(
    DateTime YearEnd,
    decimal Income,
    decimal Expenses,
    decimal NetProfit,
    IReadOnlyList<YearEndAccountLineDto> Lines,
    DateTime? ClosedUntil,
    string? CannotCloseReason,
    decimal StockToPost = 0m,
    DateTime? StockMonth = null)
{
    /// <summary>
    /// Negative amounts count as well; only an exact zero means no stock posting.
    /// </summary>
    public bool PostsStock => StockToPost != 0;

    /// <summary>True when no reason bars closing the year.</summary>
    public bool CanClose => CannotCloseReason is null;
}

public record GetYearEndPreviewQuery(DateTime YearEnd) : IRequest<Result<YearEndPreviewDto>>;
