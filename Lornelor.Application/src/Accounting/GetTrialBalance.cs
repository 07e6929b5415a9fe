using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// The closing snapshot of every active posting account, split into the debit / credit
/// column its normal side puts it in.
///
/// With <c>AsOf</c> unset the balance is read from the denormalised
/// <c>ChartOfAccount.CurrentBalance</c>. With a date set it is the net of every journal line
/// dated up to and including that day; an account with no such lines shows zero.
/// Rows with neither a debit nor a credit amount are left out.
/// </summary>
public sealed class GetTrialBalanceQueryHandler
    : IRequestHandler<GetTrialBalanceQuery, Result<IReadOnlyList<TrialBalanceLineDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetTrialBalanceQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<IReadOnlyList<TrialBalanceLineDto>>> Handle(
        GetTrialBalanceQuery request, CancellationToken cancellationToken)
    {
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        // Without an active company there is nothing to list, so this returns an empty success
        // rather than a failure.
        if (company is null)
            return Result.Success<IReadOnlyList<TrialBalanceLineDto>>(Array.Empty<TrialBalanceLineDto>());

        // Group accounts are left out, so only posting accounts are listed, in code order.
        var accounts = await _context.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == company.Id && !a.IsDeleted && a.IsActive && !a.IsGroup)
            .OrderBy(a => a.Code)
            .ToListAsync(cancellationToken);

        // One grouped SUM over the posting window instead of a SUM subquery per account.
        PeriodBalances? asOf = request.AsOf.HasValue
            ? await PeriodBalances.LoadAsync(_context, company.Id, null, request.AsOf, cancellationToken)
            : null;

        var rows = accounts
            .Select(a =>
            {
                // Of never returns null, so CurrentBalance is used only when no AsOf date was
                // given.
                var displayed = asOf?.Of(a) ?? a.CurrentBalance;

                // A positive balance goes to the account's normal column and a negative one to the
                // opposite column. For example, an Asset at -150 shows 150 as credit, and any
                // other type at -150 shows 150 as debit.
                var debitSide = a.AccountType is AccountType.Asset or AccountType.Expense
                    or AccountType.OtherExpense or AccountType.CostOfSales
                    or AccountType.ContraLiability or AccountType.ContraIncome;
                var (debit, credit) = debitSide
                    ? (displayed >= 0 ? displayed : 0m, displayed < 0 ? Math.Abs(displayed) : 0m)
                    : (displayed < 0 ? Math.Abs(displayed) : 0m, displayed >= 0 ? displayed : 0m);

                return new TrialBalanceLineDto(a.Code, a.Name, a.AccountType, debit, credit);
            })
            .Where(l => l.Debit > 0 || l.Credit > 0)
            .ToList();

        return Result.Success<IReadOnlyList<TrialBalanceLineDto>>(rows);
    }
}

/// <summary>
/// Per-account debit/credit sums over a period, loaded with ONE grouped query over the
/// lines of the company's non-deleted journal entries.
/// </summary>
internal sealed class PeriodBalances
{
    private readonly Dictionary<Guid, (decimal Debit, decimal Credit)> _sums;

    private PeriodBalances(Dictionary<Guid, (decimal Debit, decimal Credit)> sums)
    {
        _sums = sums;
    }

    public static async Task<PeriodBalances> LoadAsync(
        IApplicationDbContext context, Guid companyId,
        DateTime? from, DateTime? to, CancellationToken cancellationToken, bool leaveOutClosing = false)
    {
        // Day-normalised bounds (the period matches by whole day).
        var fromDay = from?.Date;
        // The upper bound is the start of the next day and is exclusive, so entries with a time of
        // day on the AsOf date still count. With no from date, the sums cover all history up to
        // that day.
        var afterTo = to?.Date.AddDays(1);

        var sums = await context.JournalEntryLines.AsNoTracking()
            .Join(context.JournalEntries.AsNoTracking(),
                line => line.JournalEntryId,
                entry => entry.Id,
                (line, entry) => new { line, entry })
            .Where(x => x.entry.CompanyId == companyId
                && !x.entry.IsDeleted
                && (fromDay == null || x.entry.EntryDate >= fromDay)
                && (afterTo == null || x.entry.EntryDate < afterTo)
                && !(leaveOutClosing && x.entry.EntryType == JournalEntryType.Closing))
            .GroupBy(x => x.line.AccountId, x => x.line)
            .Select(g => new
            {
                AccountId = g.Key,
                Debit = g.Sum(x => x.DebitAmount),
                Credit = g.Sum(x => x.CreditAmount)
            })
            .ToDictionaryAsync(x => x.AccountId, x => (x.Debit, x.Credit), cancellationToken);

        return new PeriodBalances(sums);
    }

    /// <summary>
    /// The account's net movement over the period, signed by its normal side;
    /// zero when it had no lines in the period.
    /// </summary>
    public decimal Of(ChartOfAccount account)
    {
        if (!_sums.TryGetValue(account.Id, out var movement))
            return 0m;

        // For example, debits of 500 and credits of 200 give 300 for a debit-normal account and
        // -300 otherwise.
        return ChartRules.IsDebitNormal(account.AccountType)
            ? movement.Debit - movement.Credit
            : movement.Credit - movement.Debit;
    }
}
