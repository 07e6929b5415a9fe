using Lornelor.Application.Features.Accounting;

namespace Lornelor.Application.Common.Interfaces;

public static class PostingPeriodExtensions
{
    /// <summary>
    /// Whether a posting of <paramref name="what"/> may be dated <paramref name="date"/>: not on or
    /// before the date the books are closed up to, and inside the financial year asked for.
    /// </summary>
    public static async Task<Result> ValidatePostingPeriodAsync(this IApplicationDbContext context, Guid companyId,
        DateTime date, string what, string? userId, CancellationToken cancellationToken = default,
        Guid? financialYearId = null)
    {
        var locked = await BooksLock.CheckAsync(context, companyId, date.Date, cancellationToken);
        if (locked is not null)
            return Result.Failure($"The {what} can't be dated {date:dd MMM yyyy}. {locked}");

        var year = await context.GetCurrentAccountingContextAsync(cancellationToken, financialYearId);
        if (year.IsFailure) return Result.Failure(year.Error);
        if (financialYearId is not null && year.Value is { } fy && !fy.Contains(date))
            return Result.Failure(
                $"The {what} can't be dated {date:dd MMM yyyy}: that is outside the financial year {fy.Name}.");
        return Result.Success();
    }
}
