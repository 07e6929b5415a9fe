using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// Income statement for a year end that may or may not be closed: the balance of every
/// account as at that date, with any stock entered by hand for the year end in place of the
/// ledger's figure, and the reason, if any, the year cannot be closed yet.
///
/// Income and expenses are classified by <b>account type</b>.
/// </summary>
public sealed class GetYearEndPreviewQueryHandler : IRequestHandler<GetYearEndPreviewQuery, Result<YearEndPreviewDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IDateTimeProvider _dateTime;

    public GetYearEndPreviewQueryHandler(IApplicationDbContext context, IDateTimeProvider dateTime)
    {
        _context = context;
        _dateTime = dateTime;
    }

    public async Task<Result<YearEndPreviewDto>> Handle(GetYearEndPreviewQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<YearEndPreviewDto>();

        // Time of day is dropped so the lock and today comparisons are by whole days.
        var yearEnd = request.YearEnd.Date;

        var balances = await YearEndMath.BalancesAsync(_context, companyId, yearEnd, cancellationToken);

        // The entered stock is what the balance sheet now carries, so the figure which is
        // asking to be closed into has to be the one shown here.
        var stock = await YearEndMath.EnteredStockAsync(_context, companyId, yearEnd, cancellationToken);
        YearEndMath.WithStock(balances, stock.Account, stock.Amount);

        var lines = balances
            .Select(b => new YearEndAccountLineDto(
                b.Account.Code,
                b.Account.Name,
                b.Account.AccountType,
                // A credit balance is reported positive on the statement, and a debit income
                // balance (a returns account, say) is a negative income -- a reduction of it.
                YearEndMath.IsIncome(b.Account.AccountType) ? -b.Balance : b.Balance))
            .ToList();

        // Income is summed negated because a credit balance is held negative. Balances of -1,000
        // on an income account and 600 on an expense account give income 1,000, expenses 600 and a
        // net of 400.
        var income = balances.Where(b => YearEndMath.IsIncome(b.Account.AccountType)).Sum(b => -b.Balance);
        // Every account whose type is not income counts as an expense here, so any other type
        // among the balances lands in this figure.
        var expenses = balances.Where(b => !YearEndMath.IsIncome(b.Account.AccountType)).Sum(b => b.Balance);

        var lockedUntil = await BooksLock.LockedUntilAsync(_context, companyId, cancellationToken);

        string? blockedReason = null;

        // The lock is tested first, and a year end equal to the lock date counts as already
        // closed. The preview reports these blocks rather than failing, so the figures still show.
        if (lockedUntil is { } locked && yearEnd <= locked)
            blockedReason = $"The books are already closed up to {locked:dd MMM yyyy}. Choose a later year end.";
        else if (yearEnd >= _dateTime.LocalNow.Date)
            blockedReason = "A year can only be closed once its last day has passed.";

        return Result.Success(new YearEndPreviewDto(
            yearEnd,
            income,
            expenses,
            income - expenses,
            lines,
            lockedUntil,
            blockedReason,
            stock.Account is null ? 0m : stock.Amount,
            stock.LookedUpAt));
    }
}

/// <summary>
/// Every closing the company has made, newest first, with the one that may still be
/// reopened flagged. This is the screen behind closing and reopening year ends: without it
/// a closing is a one-way door the operator cannot see.
///
/// It returns an empty list (not a failure) when the company has never closed a year.
/// </summary>
public sealed class GetFinancialYearsQueryHandler : IRequestHandler<GetFinancialYearsQuery, Result<IReadOnlyList<FinancialYearDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetFinancialYearsQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<IReadOnlyList<FinancialYearDto>>> Handle(GetFinancialYearsQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId)) return TenantScope.MissingCompany<IReadOnlyList<FinancialYearDto>>();

        var closings = await _context.FinancialYearClosings.AsNoTracking()
            .Where(c => c.CompanyId == companyId && !c.IsDeleted)
            .OrderByDescending(c => c.YearEnd)
            .ThenByDescending(c => c.CreatedOn)
            .ToListAsync(cancellationToken);

        // Only the non-reopened closing with the latest year end is flagged. When every closing
        // has been reopened, or there are none, this is null and no row is flagged.
        var latestOpen = closings.Where(c => !c.IsReopened).MaxBy(c => c.YearEnd)?.Id;

        return Result.Success<IReadOnlyList<FinancialYearDto>>(closings
            .Select(c => new FinancialYearDto(c.Id, c.YearEnd, c.NetProfit, c.CreatedOn, c.IsReopened, c.ReopenedOn, c.Id == latestOpen))
            .ToList());
    }
}
