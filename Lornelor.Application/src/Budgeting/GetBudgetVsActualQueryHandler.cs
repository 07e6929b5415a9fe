/*
 * Builds a budget-versus-actual report for the current tenant's company and the requested year. It
 * loads that year's budget lines, then looks up the account type for each budgeted code. It then
 * fetches the year's non-closing journal lines for those codes. For each budget line, it sums the
 * postings in the account's normal direction and pairs that sum with the budgeted amount.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Budgeting;

/// <summary>
/// Budget-vs-actual for a year. "Actual" is the natural-balance movement
/// (in the account's normal direction) on journal entries dated
/// within the year; the variance is budget − actual, so positive means
/// under-spend / over-revenue. Rows are every entered budget line, ordered
/// by account code.
/// </summary>
public sealed class GetBudgetVsActualQueryHandler
    : IRequestHandler<GetBudgetVsActualQuery, Result<IReadOnlyList<BudgetVsActualRowDto>>>
{
    private readonly IApplicationDbContext _context;
    public GetBudgetVsActualQueryHandler(IApplicationDbContext context) => _context = context;

    public async Task<Result<IReadOnlyList<BudgetVsActualRowDto>>> Handle(
        GetBudgetVsActualQuery request, CancellationToken cancellationToken)
    {
        // Without a tenant company, the handler returns the missing-company result before touching
        // the database.
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<BudgetVsActualRowDto>>();

        var budgets = await _context.BudgetEntries.AsNoTracking()
            .Where(b => b.CompanyId == companyId && !b.IsDeleted && b.Year == request.Year)
            .Select(b => new { b.AccountCode, b.AccountName, b.Amount })
            .ToListAsync(cancellationToken);

        // With no budget lines there is nothing to compare, so it returns an empty list and skips
        // both lookups.
        if (budgets.Count == 0)
            return Result.Success<IReadOnlyList<BudgetVsActualRowDto>>(Array.Empty<BudgetVsActualRowDto>());

        // These codes limit both the account lookup and the posting query to budgeted accounts
        // only.
        var codes = budgets.Select(b => b.AccountCode).ToList();

        var typeByCode = await _context.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted && codes.Contains(a.Code))
            .Select(a => new { a.Code, a.AccountType })
            .ToDictionaryAsync(a => a.Code, a => a.AccountType, cancellationToken);

        var start = new DateTime(request.Year, 1, 1);
        var end = new DateTime(request.Year, 12, 31);

        // Closing entries are excluded so that year-end closing postings do not cancel out the
        // year's recorded movement.
        var postings = await (
            from l in _context.JournalEntryLines.AsNoTracking()
            join j in _context.JournalEntries.AsNoTracking() on l.JournalEntryId equals j.Id
            where j.CompanyId == companyId && !l.IsDeleted && !j.IsDeleted
                  && j.EntryDate >= start && j.EntryDate <= end && codes.Contains(l.AccountCode)
                  && j.EntryType != JournalEntryType.Closing
            select new { l.AccountCode, l.DebitAmount, l.CreditAmount })
            .ToListAsync(cancellationToken);

        var rows = budgets.Select(b =>
        {
            // A budgeted code with no matching account falls back to Expense, which makes it
            // debit-normal.
            var type = typeByCode.TryGetValue(b.AccountCode, out var t) ? t : AccountType.Expense;
            var debitNormal = IsDebitNormal(type);
            // For example, a debit-normal account with debits of 500 and credits of 120 has an
            // actual of 380; against a budget of 400, the variance is 20.
            var actual = postings.Where(p => p.AccountCode == b.AccountCode)
                .Sum(p => debitNormal ? p.DebitAmount - p.CreditAmount : p.CreditAmount - p.DebitAmount);
            return new BudgetVsActualRowDto(b.AccountCode, b.AccountName, type, b.Amount, actual, b.Amount - actual);
        }).OrderBy(r => r.AccountCode).ToList();

        return Result.Success<IReadOnlyList<BudgetVsActualRowDto>>(rows);

        // Any type not listed here is treated as credit-normal, so its actual is credit minus
        // debit.
        static bool IsDebitNormal(AccountType t) =>
            t is AccountType.Asset or AccountType.Expense or AccountType.CostOfSales or AccountType.OtherExpense
                or AccountType.ContraIncome;
    }
}
