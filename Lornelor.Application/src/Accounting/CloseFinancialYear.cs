using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Closes the financial year ending on the given date: posts one journal that clears every
/// income and expense account into retained earnings, records the closing, and locks the
/// books up to that date.
///
/// Opt-in: nothing here runs unless the operator asks for it.
/// </summary>
public record CloseFinancialYearCommand(DateTime YearEnd) : IRequest<Result<FinancialYearDto>>, IAffectsDashboardStats;

/// <summary>
/// <see cref="GetYearEndPreviewQueryHandler"/> with the guards that only apply at the moment
/// of closing: the caller must have the permission, the year must not already be locked,
/// and the year must have ended.
/// </summary>
public sealed class CloseFinancialYearCommandHandler : IRequestHandler<CloseFinancialYearCommand, Result<FinancialYearDto>>
{
    /// <summary>
    /// The retained earnings account the closing drops into.
    /// </summary>
    public const string RetainedEarnings = "3101003";

    private readonly IApplicationDbContext _context;
    private readonly IAccountingService _accounting;
    private readonly ICurrentUserService _currentUser;
    private readonly IDeviceService _device;
    private readonly IDateTimeProvider _dateTime;
    private readonly IAuditService _audit;

    public CloseFinancialYearCommandHandler(IApplicationDbContext context, IAccountingService accounting, ICurrentUserService currentUser, IDeviceService device, IDateTimeProvider dateTime, IAuditService audit)
    {
        _context = context; _accounting = accounting; _currentUser = currentUser; _device = device; _dateTime = dateTime; _audit = audit;
    }

    public async Task<Result<FinancialYearDto>> Handle(CloseFinancialYearCommand request, CancellationToken cancellationToken)
    {
        // Permission is checked before the company is resolved, so a denied caller gets the denial
        // even without a company.
        if (PermissionGuard.Deny(_currentUser, "CanCloseFinancialYear", "close the financial year") is { } denied)
            return Result.Failure<FinancialYearDto>(denied);

        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<FinancialYearDto>();

        var yearEnd = request.YearEnd.Date;

        // These guards repeat the preview's because the books can change between preview and
        // close. The lock is tested before the date, as in the preview.
        if (await BooksLock.LockedUntilAsync(_context, companyId, cancellationToken) is { } locked && yearEnd <= locked)
            return Result.Failure<FinancialYearDto>($"The books are already closed up to {locked:dd MMM yyyy}. Choose a later year end.");

        if (yearEnd >= _dateTime.LocalNow.Date)
            return Result.Failure<FinancialYearDto>("A year can only be closed once its last day has passed.");

        var userId = _currentUser.UserId?.ToString() ?? _currentUser.Username;

        await _accounting.EnsureDefaultAccountsAsync(companyId, userId, cancellationToken);

        // The closing stock, posted as what it is rather than folded into the closing: a stock take
        // is an event in the books, and a journal that says so can be found and reversed like any
        // other. Only ever done when there is one.
        //
        // Journal type, not a receipt: no payment happened, so no till or bank is named.
        var stock = await YearEndMath.EnteredStockAsync(_context, companyId, yearEnd, cancellationToken);

        // Nothing is posted for a zero amount or when no stock account was found.
        if (stock.Amount != decimal.Zero && stock.Account is { } stockAccount)
        {
            var note = $"Closing stock {stock.Movement:N2} entered by hand for {stock.LookedUpAt:MMMM yyyy}, posted at year end";

            // Both lines carry positive figures only. An entered -250 credits 1104001 with 250 and
            // debits the stock account with 250.
            IReadOnlyList<JournalLineRequest> lines = stock.Amount > 0
                ? new[]
                {
                    new JournalLineRequest("1104001", Debit: stock.Amount, Credit: 0, Narration: note),
                    new JournalLineRequest(stockAccount.Code, Debit: 0, Credit: stock.Amount, Narration: note)
                }
                // And the other way round, where the entered figure is negative.
                : new[]
                {
                    new JournalLineRequest("1104001", Debit: 0, Credit: -stock.Amount, Narration: note),
                    new JournalLineRequest(stockAccount.Code, Debit: -stock.Amount, Credit: 0, Narration: note)
                };

            await _accounting.PostJournalEntryAsync(
                companyId, yearEnd, JournalEntryType.JournalVoucher, note, lines,
                documentType: null, settlementAccountCode: null,
                reference: YearEndMath.StockReference(yearEnd), userId: userId, cancellationToken: cancellationToken);
        }

        // Read after the stock journal is posted, so that posting is among the balances cleared
        // here.
        var balances = await YearEndMath.BalancesAsync(_context, companyId, yearEnd, cancellationToken);

        // Credit balances are negative, so profit is the negated sum. An income balance of -1,000
        // and an expense of 600 sum to -400, a profit of 400.
        var netProfit = -balances.Sum(b => b.Balance);

        Guid? journalId = null;

        // With no balances no journal is posted. The closing is still recorded, with a zero result
        // and no journal id.
        if (balances.Count > 0)
        {
            var lines = balances
                .Select(b =>
                {
                    // Debit balance: post it as a credit to the account. Credit balance: a debit.
                    // Either way the account ends at zero.
                    if (b.Balance > 0)
                        return new JournalLineRequest(b.Account.Code, Debit: 0, Credit: b.Balance, Narration: "Year-end closing");

                    // Zero balances also land here, as a line with both sides zero.
                    return new JournalLineRequest(b.Account.Code, Debit: -b.Balance, Credit: 0, Narration: "Year-end closing");
                })
                .ToList();

            // The closing lines net, debits less credits, to netProfit, so this line balances the
            // journal. A profit is credited, a loss debited, and a zero result needs no line at
            // all.
            if (netProfit < 0)
                lines.Add(new JournalLineRequest(RetainedEarnings, Debit: -netProfit, Credit: 0, Narration: "Loss for the year"));
            else if (netProfit > 0)
                lines.Add(new JournalLineRequest(RetainedEarnings, Debit: 0, Credit: netProfit, Narration: "Profit for the year"));

            journalId = await _accounting.PostJournalEntryAsync(
                companyId, yearEnd, JournalEntryType.EndOfYear,
                $"Year-end closing {yearEnd:dd MMM yyyy} — {(netProfit >= 0 ? "profit" : "loss")} of {Math.Abs(netProfit):N2} to retained earnings",
                lines,
                // The closing carries no settlement leg: reserves absorb the whole result and
                // there is no account to name there.
                documentType: null, settlementAccountCode: null,
                reference: $"FY {yearEnd:yyyy-MM-dd}",
                userId: userId,
                cancellationToken: cancellationToken);
        }

        var closing = new FinancialYearClosing(companyId, yearEnd, netProfit, journalId, _device.DeviceId, userId);
        _context.FinancialYearClosings.Add(closing);

        // Open the year the operator has been working in, if the last one ended on or before
        // this date. This is what makes "I am in FY 2026" true the moment the old year is shut:
        // otherwise the year they had set would sit on a now-locked date, and Jan 2027 would
        // post into a year that does not exist.
        var latest = await AccountingPeriod.LatestAsync(_context, companyId, cancellationToken);

        // A new year opens only when none exists or the latest one ends on or before this year
        // end. A period already set up beyond it is left as it is.
        if (latest is null || latest.EndDate <= yearEnd)
        {
            // A year ending on the last day of February opens a year from 1 March to the day
            // before the next 1 March, which is 29 February in a leap year.
            var startsOn = yearEnd.AddDays(1);
            var endsOn = startsOn.AddYears(1).AddDays(-1);
            _context.FinancialYears.Add(new FinancialYear(companyId, AccountingPeriod.Name(startsOn, endsOn), startsOn, endsOn, _device.DeviceId, userId));
        }

        // The closing and any new year are saved in this one call.
        await _context.SaveChangesAsync(userId, cancellationToken);

        // Logged only after the save returns, so a failed save writes no audit entry.
        await _audit.LogAsync("Accounting", nameof(FinancialYearClosing), closing.Id, AuditAction.Update,
            $"Closed the financial year ending {yearEnd:dd MMM yyyy}: net {(netProfit >= 0 ? "profit" : "loss")} {Math.Abs(netProfit):N2}. Books locked up to that date.",
            newValues: new { yearEnd, netProfit, journalEntryId = journalId }, cancellationToken: cancellationToken);

        return Result.Success(new FinancialYearDto(closing.Id, yearEnd, netProfit, closing.CreatedOn, IsReopened: false, ReopenedOn: null, CanReopen: true));
    }
}
