/*
 * Builds the active company's chart of accounts as a flat list of DTOs in code order, each
 * carrying its tree depth and parent id. Accounts are loaded once without tracking. An id
 * dictionary and a parent-id lookup are built from that list and feed two local helpers. One
 * counts ancestors to give the level, and the other recursively sums descendant balances for group
 * accounts.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;

using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

/// <summary>Returns the full chart-of-accounts tree for the company.
/// Group accounts (IsGroup = true) show aggregated balances from all their children.</summary>
public sealed class GetChartOfAccountsQueryHandler
    : IRequestHandler<GetChartOfAccountsQuery, Result<IReadOnlyList<AccountDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetChartOfAccountsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<IReadOnlyList<AccountDto>>> Handle(
        GetChartOfAccountsQuery request,
        CancellationToken cancellationToken)
    {
        // When no active company is found, a successful empty list is returned rather than a
        // failure.
        var company = await CompanyContext.GetActiveCompanyAsync(_context, cancellationToken);
        if (company is null)
            return Result.Success<IReadOnlyList<AccountDto>>([]);

        var accounts = await _context.ChartOfAccounts
            .AsNoTracking()
            .Where(a => a.CompanyId == company.Id && !a.IsDeleted)
            .OrderBy(a => a.Code)
            .ToListAsync(cancellationToken);

        // Build a lookup for fast parent→children traversal.
        var byId = accounts.ToDictionary(a => a.Id);
        // Accounts with no parent id are left out of the lookup, and a leaf's ch[id] gives an
        // empty sequence whose sum is 0.
        var children = accounts
            .Where(a => a.ParentAccountId.HasValue)
            .ToLookup(a => a.ParentAccountId!.Value);

        // Compute level depth (root = 0) by walking up the known parents.
        static int Level(ChartOfAccount account, Dictionary<Guid, ChartOfAccount> map)
        {
            var depth = 0;
            var parentId = account.ParentAccountId;
            // The walk stops at a parent id not among the loaded accounts, such as a deleted one,
            // so depth counts only loaded ancestors; a root's child gets 1, and the break caps
            // depth at 10.
            while (parentId.HasValue && map.TryGetValue(parentId.Value, out var parent))
            {
                if (depth >= 10) break; // guard against circular refs
                depth++;
                parentId = parent.ParentAccountId;
            }
            return depth;
        }

        // Roll up balances: group accounts sum all descendants.
        static decimal Rollup(ChartOfAccount a, ILookup<Guid, ChartOfAccount> ch)
        {
            // Each node is put into a debit-positive sign so descendants of mixed types net
            // against each other.
            var own = IsDebitNormal(a.AccountType) ? a.CurrentBalance : -a.CurrentBalance;
            return own + ch[a.Id].Sum(c => Rollup(c, ch));
        }

        var result = accounts.Select(a =>
        {
            // Example: a group whose type is not debit-normal has own balance 0 and children of
            // such types with 100 and 50, plus a ContraLiability child with 20; Rollup gives 0 -
            // 100 - 50 + 20 = -130, which is negated to 130 in the group's own sign.
            var balance = a.IsGroup
                ? (IsDebitNormal(a.AccountType) ? Rollup(a, children) : -Rollup(a, children))
                : a.CurrentBalance;
            return new AccountDto(
                a.Id, a.Code, a.Name, a.AccountType, balance,
                a.IsSystemAccount, a.IsGroup, Level(a, byId), a.ParentAccountId, a.IsActive);
        }).ToList();

        return Result.Success<IReadOnlyList<AccountDto>>(result);
    }

    /// <summary>
    /// Any type not listed here is treated as credit-normal by the sign flips above.
    /// </summary>
    private static bool IsDebitNormal(AccountType type) =>
        type is AccountType.Asset or AccountType.Expense
            or AccountType.CostOfGoodsSold or AccountType.OperatingExpense
            or AccountType.ContraLiability or AccountType.ContraIncome;
}
