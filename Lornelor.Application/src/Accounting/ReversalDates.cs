using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Accounting;

// One ruling on the date a cancellation or return is booked against.
//
// A reversal is a record in its own right, so it carries its own date, and it
// may be back-dated. What that date may be is decided here, once, for every
// document the app reverses.
//
// What is fixed:
//  • not before the document it reverses.
//  • not after today, unless the document itself is dated later; then not
//    after the document.
//  • not in a closed period (BooksLock is the one place that ruling lives).
//  • not beyond the user's entry ceiling. The ceiling does not apply while the
//    recurring-journal run is posting (EditSteps.IsRunning), nor while an
//    approval releases a pending voucher (VoucherApprovals.IsApproving).
//
// When the caller gives no date, the document's own date is used if its period
// is open and the entry ceiling allows it; otherwise today is used.
//
// StockDate is where the reversal's stock movement lands. A reversal dated today
// or later needs no separate date (null). Otherwise it is the later of the
// reversal's date and when the stock moved.
public static class ReversalDates
{
    public static DateTime? StockDate(DateTime reversalDate, DateTime? movedOn)
    {
        // Compared by calendar date, so a reversal dated today at any time of day gets null. Today
        // here is the UTC date.
        if (reversalDate.Date >= DateTime.UtcNow.Date) return null;
        // E.g. reversal on 3 Mar and stock moved 5 Mar 14:00 gives 5 Mar 14:00 with its time kept.
        // A move on 1 Mar, or none, gives 3 Mar at midnight.
        return movedOn.HasValue && movedOn.Value > reversalDate.Date
            ? movedOn.Value
            : reversalDate.Date;
    }

    public static async Task<Result<DateTime>> ResolveAsync(
        IApplicationDbContext context, ICurrentUserService user, IDateTimeProvider clock,
        Guid companyId, DateTime documentDate, DateTime? chosen, string what,
        CancellationToken ct)
    {
        var today = clock.LocalNow.Date;
        var docDate = documentDate.Date;
        // Worked out once so the omitted-date and chosen-date paths apply the same exemption.
        var limitApplies = !EditSteps.IsRunning && !Features.Vouchers.VoucherApprovals.IsApproving;

        if (chosen is null)
        {
            // An omitted date lands on the document's own date when its period is
            // open and the entry ceiling allows it; otherwise it falls back to today.
            var period = await BooksLock.CheckAsync(context, companyId, docDate, ct);
            // A null from RefusesEntryDate means allowed. A user with no Limits also passes, since
            // ?. yields null.
            if (period is null
                && (!limitApplies || user.Limits?.RefusesEntryDate(docDate, clock.LocalNow) is null))
                return Result.Success(docDate);
            return Result.Success(today);
        }

        var date = chosen.Value.Date;

        if (date < docDate)
            return Result.Failure<DateTime>(
                $"The cancellation can't be dated {date:dd MMM yyyy}: that is before {what} ({docDate:dd MMM yyyy}).");
        // Both must hold, so a future-dated document can be reversed up to its own date. E.g.
        // document 10 Jun, today 1 Jun: 5 Jun passes, 12 Jun fails.
        if (date > today && date > docDate)
            return Result.Failure<DateTime>(
                $"The cancellation can't be dated {date:dd MMM yyyy}: that is after today.");

        // Checked on the reversal's date, not the document's, since the reversal posts in its own
        // period.
        var locked = await BooksLock.CheckAsync(context, companyId, date, ct);
        if (locked is not null)
            return Result.Failure<DateTime>(
                $"The cancellation can't be dated {date:dd MMM yyyy}. {locked}");

        // An admin's entry ceiling, applied as on the documents themselves,
        // unless the recurring run or a voucher approval is in progress.
        if (limitApplies)
        {
            var ceiling = user.Limits?.RefusesEntryDate(date, clock.LocalNow);
            if (ceiling is not null)
                return Result.Failure<DateTime>(ceiling);
        }

        return Result.Success(date);
    }
}
