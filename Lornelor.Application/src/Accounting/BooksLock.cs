using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// The financial-year <b>lock date</b> (books-closed-up-to): once the administrator closes a
/// financial year, it stores the date the books are closed up to (that year's end) and nothing
/// on or before that date can be added, edited or deleted — see <see cref="CheckAsync"/>, which
/// every entry/edit/delete path consults. With no lock date in force nothing is restricted, so
/// existing companies keep working until a year is closed.
///
/// The stored lock is the maximum YearEnd across non-deleted, non-reopened <see cref="FinancialYearClosing"/>
/// rows of the given company.
/// </summary>
public static class BooksLock
{
    /// <summary>
    /// The date through which manual entries are locked, or <c>null</c> when no financial year
    /// is closed (nothing locked). Alias of <see cref="YearClosedUntilAsync"/>.
    /// </summary>
    public static Task<DateTime?> LockedUntilAsync(IApplicationDbContext context, Guid companyId, CancellationToken cancellationToken) =>
        YearClosedUntilAsync(context, companyId, cancellationToken);

    /// <summary>
    /// The books-closed-up-to date implied by closing FINANCIAL YEARS — the year-end lock.
    /// The month-closing switch is separate and checked by <see cref="CheckDetailAsync"/>.
    /// </summary>
    public static Task<DateTime?> YearClosedUntilAsync(IApplicationDbContext context, Guid companyId, CancellationToken cancellationToken) =>
        context.FinancialYearClosings.AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted && !c.IsReopened)
            .MaxAsync(c => (DateTime?)c.YearEnd, cancellationToken);

    /// <summary>
    /// The single, most restrictive lock across BOTH the year-end lock and the month-closing
    /// switch — the later of the two when both are set. Used where the application simply needs
    /// "is any part of these books locked".
    /// </summary>
    public static async Task<DateTime?> AnyLockedUntilAsync(IApplicationDbContext context, Guid companyId, CancellationToken cancellationToken)
    {
        var year = await YearClosedUntilAsync(context, companyId, cancellationToken);
        // The month cut-off comes from the company settings, not from FinancialYearClosings, so it
        // needs a separate read.
        var month = (await CompanyOptions.LoadAsync(context, companyId, cancellationToken)).MonthClosing.ClosedUpTo;
        // Returns the later of the two dates when both exist, otherwise whichever one is set, or
        // null when neither is.
        return year is { } y && month is { } m ? (y > m ? y : m) : year ?? month;
    }

    /// <summary>
    /// Why a transaction dated <paramref name="date"/> can't be added/edited/deleted now, or
    /// <c>null</c> when it's allowed. The year-end lock is enforced for every caller. The
    /// month-closing switch is enforced unless the caller is mid-approval (the approval command
    /// is the one path allowed to write into a closed month).
    /// </summary>
    public static async Task<string?> CheckAsync(IApplicationDbContext context, Guid companyId, DateTime date, CancellationToken cancellationToken)
        => (await CheckDetailAsync(context, companyId, date, cancellationToken)).Error;

    /// <summary>
    /// The full verdict: the block message (<c>null</c> when allowed) plus whether the block came
    /// from the MONTH-CLOSING switch — which may be routed through an approval request instead of
    /// being refused outright. The year-end lock is never approvable; nor is a block raised while
    /// actually approving.
    /// </summary>
    public static async Task<(string? Error, bool FromMonthClosing)> CheckDetailAsync(IApplicationDbContext context, Guid companyId, DateTime date, CancellationToken cancellationToken)
    {
        // Null when the company has no closed, non-reopened year.
        var yearLock = await YearClosedUntilAsync(context, companyId, cancellationToken);
        // This is checked first so a year-end block always wins and is reported as not approvable.
        // Comparing date.Date makes the time of day irrelevant, and the lock day itself is
        // blocked.
        if (yearLock is { } m && date.Date <= m)
        {
            return ($"The books are closed up to {m:dd MMM yyyy}. Entries dated on or before that can't be added or changed. Reopen that year first if this is really needed.", false);
        }

        // The approval bypass sits after the year check, so approving can write into a closed
        // month but never into a closed year.
        if (VoucherApprovals.IsApproving)
        {
            return (null, false);
        }

        var month = (await CompanyOptions.LoadAsync(context, companyId, cancellationToken)).MonthClosing.ClosedUpTo;
        // This is the only branch that returns FromMonthClosing as true. A cut-off of 31 January
        // blocks any entry dated 31 January or earlier.
        return month is { } u && date.Date <= u ? (ClosedMonthMessage(date, u), true) : (null, false);
    }

    /// <summary>The message when a date falls in a closed month.</summary>
    public static string ClosedMonthMessage(DateTime date, DateTime closedUpTo) =>
        $"{date:MMMM yyyy} is closed (months are closed up to {closedUpTo:dd MMM yyyy}). Entries dated in a closed month can't be added or changed until the administrator reopens the month (Finance › Accounting Period).";
}
