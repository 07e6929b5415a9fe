using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Accounting;

/// <summary>Builds the whole tree in memory: we need subtree sums for group rows.</summary>
public sealed class GetChartTreeQueryHandler(IApplicationDbContext context)
    : IRequestHandler<GetChartTreeQuery, Result<IReadOnlyList<ChartAccountDto>>>
{
    public async Task<Result<IReadOnlyList<ChartAccountDto>>> Handle(GetChartTreeQuery request, CancellationToken cancellationToken)
    {
        if (!TenantScope.TryGetCompanyId(out var companyId))
            return TenantScope.MissingCompany<IReadOnlyList<ChartAccountDto>>();

        // Soft-deleted accounts are excluded, so children of a deleted parent have no parent in
        // byId and are walked as roots.
        var accounts = await context.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .ToListAsync(cancellationToken);

        var ids = accounts.Select(a => a.Id).ToList();
        var used = (await context.JournalEntryLines.AsNoTracking()
                .Where(l => ids.Contains(l.AccountId))
                .Select(l => l.AccountId)
                .Distinct()
                .ToListAsync(cancellationToken))
            .ToHashSet();

        // Accounts without an opening entry get 0 from GetValueOrDefault.
        var openings = await OpeningBalances.ForAccountsAsync(context, companyId, cancellationToken);

        var byId = accounts.ToDictionary(a => a.Id);
        var children = accounts.Where(a => a.ParentAccountId is not null && byId.ContainsKey(a.ParentAccountId.Value))
            .ToLookup(a => a.ParentAccountId!.Value);

        // Each account's balance is signed by its normal side, so a subtree sum nets
        // debit-normal against credit-normal accounts. The path set guards against parent loops.
        decimal SignedSubtree(ChartOfAccount a, HashSet<Guid> path)
        {
            if (!path.Add(a.Id)) return 0m; // cycle: don't double-count, don't blow the stack.
            var secondary = ChartRules.IsDebitNormal(a.AccountType) ? a.CurrentBalance : -a.CurrentBalance;
            var result = secondary + children[a.Id].Sum(c => SignedSubtree(c, path));
            // Path holds only the current ancestors, so it is unwound on return and siblings are
            // not mistaken for a loop.
            path.Remove(a.Id);
            return result;
        }

        var rows = new List<ChartAccountDto>(accounts.Count);
        var walked = new HashSet<Guid>();
        // Roots (no parent, or a parent outside this set) are walked in code order;
        // the walk guard protects against parent loops.
        foreach (var a in accounts
            .Where(a => a.ParentAccountId is not Guid parent || !byId.ContainsKey(parent))
            .OrderBy(a => a.Code, StringComparer.Ordinal))
            Walk(a, 0);

        return Result.Success<IReadOnlyList<ChartAccountDto>>(rows);

        void Walk(ChartOfAccount a, int level)
        {
            if (!walked.Add(a.Id)) return; // already emitted, prevent double-count and infinite loops.
            // Group rows show the signed subtree converted back to the account's own normal side.
            // For example, a credit-normal group with a zero own balance and credit-normal
            // children of 50 and 20 gives a subtree of -70, which is shown as 70.
            var balance = a.IsGroup
                ? ChartRules.IsDebitNormal(a.AccountType) ? SignedSubtree(a, []) : -SignedSubtree(a, [])
                : a.CurrentBalance;
            // Ordinal order is by character, so "10" sorts before "2".
            var kids = children[a.Id].OrderBy(c => c.Code, StringComparer.Ordinal).ToList();
            rows.Add(new ChartAccountDto(a.Id, a.Code, a.Name, a.AccountType, a.IsGroup, a.IsSystemAccount, a.IsActive,
                a.ParentAccountId, level, balance, openings.GetValueOrDefault(a.Id), used.Contains(a.Id), kids.Count, a.Alias));
            foreach (var kid in kids)
                Walk(kid, level + 1);
        }
    }
}
