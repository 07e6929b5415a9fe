using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Banking;

/// <summary>
/// Which accounts may be the bank/cash side of a transaction, and which of those are cash.
/// </summary>
/// <remarks>
/// <para>
/// Eligibility is structural, not a list of code prefixes: the cash-in-hand and cash-at-bank accounts
/// <em>plus</em> every account in the trees under <c>1101</c> and <c>1102</c>, and nothing else.
/// </para>
/// <para>
/// Eligibility keeps an active asset leaf IsGroup = false alone; a group would own no directly attributable
/// rows of its own.
/// </para>
/// </remarks>
internal static class BankAccounts
{
    /// <summary>Both cash and bank, in one pass.</summary>
    public static async Task<IReadOnlyList<ChartOfAccount>> GetEligibleAsync(
        IApplicationDbContext context, Guid companyId, CancellationToken cancellationToken) =>
        (await LoadAsync(context, companyId, cancellationToken)).Accounts;

    /// <summary>
    /// Every account that may be a bank/cash side, together with which of those are cash, loaded once.
    /// </summary>
    public static async Task<CashAndBank> LoadAsync(
        IApplicationDbContext context, Guid companyId, CancellationToken cancellationToken)
    {
        // Deleted accounts are dropped here, so the walk below cannot pass through them and a
        // deleted parent cuts off its whole subtree.
        var all = await context.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted)
            .ToListAsync(cancellationToken);

        var children = all
            .Where(a => a.ParentAccountId is not null)
            .ToLookup(a => a.ParentAccountId!.Value);

        HashSet<Guid> UnderTree(string code)
        {
            var set = new HashSet<Guid>();
            // A missing root gives an empty set. If codes repeat, only the first match is used.
            var root = all.FirstOrDefault(a => a.Code == code);
            if (root is null)
            {
                return set;
            }

            // The root itself is never put in the set; only its descendants are.
            var queue = new Queue<Guid>([root.Id]);
            while (queue.Count > 0)
            {
                foreach (var child in children[queue.Dequeue()])
                {
                    // Add returns false for an id already seen, so a cycle in parent links cannot
                    // loop forever.
                    if (set.Add(child.Id))
                    {
                        queue.Enqueue(child.Id);
                    }
                }
            }
            return set;
        }

        var underCash = UnderTree("1101");
        var under = UnderTree("1102");
        // underCash is left unchanged so it can still mark cash separately below.
        under.UnionWith(underCash);

        // The two fixed codes are eligible even outside both trees, but must still be active asset
        // leaves.
        static bool ChargeableTo(ChartOfAccount a, HashSet<Guid> set) =>
            a.IsActive && !a.IsGroup
            && a.AccountType == AccountType.Asset
            && (a.Code == "1101001"
                || a.Code == "1102001"
                || set.Contains(a.Id));

        // Ordinal ordering keeps the order by code the same regardless of culture.
        List<ChartOfAccount> accounts = [.. all.Where(a => ChargeableTo(a, under)).OrderBy(a => a.Code, StringComparer.Ordinal)];

        var cashIds = accounts.Where(a =>
                a.Code == "1101001" || underCash.Contains(a.Id))
            .Select(a => a.Id).ToHashSet();

        return new CashAndBank(accounts, cashIds);
    }

    /// <summary>
    /// Each eligible account and which of them are cash.
    /// </summary>
    public sealed record CashAndBank(
        IReadOnlyList<ChartOfAccount> Accounts,
        IReadOnlySet<Guid> CashIds)
    {
        /// <summary>
        /// Matching is by Id only.
        /// </summary>
        public bool IsCash(ChartOfAccount a) => CashIds.Contains(a.Id);
    }
}
