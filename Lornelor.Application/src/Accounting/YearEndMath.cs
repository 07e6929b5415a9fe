using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Accounting;

/// <summary>
/// The figures behind closing a financial year: the profit and loss balances up to the year end,
/// and the closing stock entered for the year, folded into those balances.
/// </summary>
internal static class YearEndMath
{
    // The account types the income statement carries.
    private static readonly AccountType[] ProfitAndLoss =
    [
        AccountType.Income, AccountType.OtherIncome, AccountType.ContraIncome,
        AccountType.Expense, AccountType.CostOfGoodsSold, AccountType.ContraExpense,
        AccountType.DirectExpense, AccountType.OperatingExpense, AccountType.OtherExpense,
    ];

    /// <summary>The profit and loss accounts with their non-zero balances up to the year end.</summary>
    public static async Task<List<(ChartOfAccount Account, decimal Balance)>> BalancesAsync(
        IApplicationDbContext context, Guid companyId, DateTime yearEnd, CancellationToken cancellationToken)
    {
        // Runs to the last tick of the year-end day, so entries timed during that day still count:
        // 2024-03-31 14:00 becomes 2024-03-31 23:59:59.9999999.
        var end = yearEnd.Date.AddDays(1).AddTicks(-1);

        // Only posting (non-group), undeleted income statement accounts of this company.
        var accounts = await context.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted && !a.IsGroup
                     && ProfitAndLoss.Contains(a.AccountType))
            .ToListAsync(cancellationToken);

        var ids = accounts.Select(a => a.Id).ToList();

        // Net is debit minus credit, so income accounts normally come out negative. Accounts with
        // no lines get no row here.
        var nets = await context.JournalEntryLines.AsNoTracking()
            .Join(context.JournalEntries.AsNoTracking(), l => l.JournalEntryId, e => e.Id, (l, e) => new { l, e })
            .Where(x => ids.Contains(x.l.AccountId) && !x.l.IsDeleted && !x.e.IsDeleted
                     && x.e.CompanyId == companyId
                     && x.e.EntryDate <= end)
            .GroupBy(x => x.l.AccountId)
            .Select(g => new { AccountId = g.Key, Net = g.Sum(x => x.l.DebitAmount - x.l.CreditAmount) })
            .ToListAsync(cancellationToken);

        // Accounts absent from the sums count as zero and are then dropped with other zero
        // balances.
        return accounts
            .Select(a => (a, nets.FirstOrDefault(n => n.AccountId == a.Id)?.Net ?? 0m))
            .Where(t => t.Item2 != 0)
            .OrderBy(t => t.a.Code)
            .ToList();
    }

    /// <summary>True for the accounts the income statement calls income.</summary>
    public static bool IsIncome(AccountType type) =>
        type is AccountType.Income or AccountType.OtherIncome;

    /// <summary>The reference of the closing stock posting for the year.</summary>
    public static string StockReference(DateTime yearEnd) => $"FY {yearEnd:yyyy-MM-dd} stock";

    /// <summary>
    /// The closing stock adjustment entered for the year and the account it is posted to, with the
    /// month and amount of the entry in force. Zero and no account when manual closing stock is off,
    /// no entry is in force, or no stock account exists.
    /// </summary>
    public static async Task<(decimal Amount, ChartOfAccount? Account, DateTime? LookedUpAt, decimal Movement)>
        EnteredStockAsync(
            IApplicationDbContext context, Guid companyId, DateTime yearEnd, CancellationToken cancellationToken)
    {
        var options = await CompanyOptions.LoadAsync(context, companyId, cancellationToken);
        // Feature off or no entry in force for the year gives all zeros and no account.
        if (!options.Features.ManualClosingStock ||
            ClosingStocks.InForce(options.Statements, yearEnd) is not { } entered)
        {
            return (0m, null, null, 0m);
        }

        var inventory = await ClosingStocks.InventoryAccountIdsAsync(context, companyId, cancellationToken);
        var adjustment = await ClosingStocks.AdjustmentAsync(context, companyId, options.Statements, inventory, yearEnd, cancellationToken);

        // Both candidate codes are read in one query; the first code is preferred and the second
        // is the fallback.
        var codes = await context.ChartOfAccounts.AsNoTracking()
            .Where(a => a.CompanyId == companyId && !a.IsDeleted && !a.IsGroup
                     && (a.Code == "5101007" || a.Code == "5101005"))
            .ToListAsync(cancellationToken);

        var account = codes.FirstOrDefault(a => a.Code == "5101007")
                   ?? codes.FirstOrDefault(a => a.Code == "5101005");

        // Amount is the computed adjustment, while Movement is the figure recorded in the entry in
        // force; the two can differ.
        return account is null ? (0m, null, null, 0m) : (adjustment, account, entered.Month, entered.Amount);
    }

    /// <summary>
    /// Folds the closing stock into the year's balances as a credit to the stock account. An account
    /// already among the balances takes the difference; one the year never touched enters alone.
    /// Balances that net to zero are dropped and the rest kept in code order.
    /// </summary>
    public static void WithStock(
        List<(ChartOfAccount Account, decimal Balance)> balances, ChartOfAccount? account, decimal amount)
    {
        // Nothing to fold leaves the list exactly as given, unsorted.
        if (amount == 0 || account is null)
        {
            return;
        }

        var existing = balances.FindIndex(b => b.Account.Id == account.Id);
        var balance = existing < 0 ? 0m : balances[existing].Balance;
        if (existing >= 0)
        {
            // A credit lowers the net: 500 with stock 200 gives 300; with stock 500 it gives 0 and
            // is removed below.
            balances[existing] = (balances[existing].Account, balance - amount);
        }
        else
        {
            balances.Add((account, -amount));
        }

        balances.RemoveAll(b => b.Balance == 0);
        // Ordinal order by code, matching the ordering of the balances.
        balances.Sort((x, y) => string.CompareOrdinal(x.Account.Code, y.Account.Code));
    }
}
