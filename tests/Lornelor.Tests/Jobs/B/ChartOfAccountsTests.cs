/*
 * Walks the chart of accounts through its life: reading the tree and the flat list, adding
 * accounts under a group, renaming, deleting with and without entries, and setting opening
 * balances. Each step is checked through command results and through a direct read of the stored
 * account. Finally, the opening balance entry is traced back to the screen it opens from.
 */
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class ChartOfAccountsTests
{
    [Fact]
    public async Task Accounts_are_added_renamed_deleted_and_take_opening_balances()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();

        var tree = await Ok(host.SendAsync(new GetChartTreeQuery()));
        var admin = tree.Single(a => a.Code == "6101");
        Assert.True(admin.IsGroup);
        Assert.Contains(await Ok(host.SendAsync(new GetChartOfAccountsQuery())), a => a.Code == "1101001");

        var fuel = await Ok(host.SendAsync(new SaveAccountCommand(null, admin.Id, "6101050", "Generator fuel", false)));
        var spare = await Ok(host.SendAsync(new SaveAccountCommand(null, admin.Id, "6101051", "Spare", false)));
        Assert.Contains("already used", await Refused(host.SendAsync(new SaveAccountCommand(null, admin.Id, "6101050", "Again", false))));
        // A new account must sit under a group, so one with no parent is refused.
        Assert.Contains("group", await Refused(host.SendAsync(new SaveAccountCommand(null, null, "X1", "Loose", false))));
        await Ok(host.SendAsync(new SaveAccountCommand(fuel, admin.Id, "6101050", "Generator diesel", false)));
        var saved = await AccountAsync(host, "6101050");
        // The save passes no account type, yet the account comes back as Expense, under the 6101
        // group it was added to.
        Assert.Equal(("Generator diesel", AccountType.Expense), (saved.Name, saved.AccountType));

        await JournalAsync(host, Day, "Diesel", Dr("6101050", 75m), Cr("1101001", 75m));
        // An account with postings cannot be deleted, and 1101001 is refused with a message about
        // what posts to it; an unused account is deleted and its code and name are returned.
        Assert.Contains("has entries", await Refused(host.SendAsync(new DeleteAccountCommand(fuel))));
        Assert.Contains("posts to", await Refused(host.SendAsync(new DeleteAccountCommand((await AccountAsync(host, "1101001")).Id))));
        Assert.Equal("6101051 Spare", await Ok(host.SendAsync(new DeleteAccountCommand(spare))));
        Assert.DoesNotContain(await Ok(host.SendAsync(new GetChartTreeQuery())), a => a.Code == "6101051");

        // A second opening replaces the first: only the difference is posted.
        var bank = await AccountAsync(host, "1102001");
        // Each call returns the amount just set: 2,500 and then 1,000 leaves 1,000 on 1102001, not
        // 3,500, and 3101005 matches it at 1,000.
        Assert.Equal(2500m, await Ok(host.SendAsync(new SetOpeningBalanceCommand(bank.Id, Day, 2500m, 0m))));
        Assert.Equal(1000m, await Ok(host.SendAsync(new SetOpeningBalanceCommand(bank.Id, Day, 1000m, 0m))));
        Assert.Equal(1000m, (await AccountAsync(host, "1102001")).CurrentBalance);
        Assert.Equal(1000m, (await AccountAsync(host, "3101005")).CurrentBalance);
        Assert.Equal(1000m, (await Ok(host.SendAsync(new GetAccountMasterQuery(bank.Id)))).OpeningBalance);
        // An opening balance takes either a debit or a credit, never both.
        Assert.Contains("not both", await Refused(host.SendAsync(new SetOpeningBalanceCommand(bank.Id, Day, 5m, 5m))));
        // 1103001 is refused with a pointer to the Customers screen, where its balance has to be
        // set instead.
        Assert.Contains("Customers screen", await Refused(host.SendAsync(new SetOpeningBalanceCommand((await AccountAsync(host, "1103001")).Id, Day, 5m, 0m))));

        var opening = await ReadAsync(host, db => db.JournalEntries.AsNoTracking().FirstAsync(e => e.EntryType == JournalEntryType.OpeningBalance));
        // The opening entry opens from the chart-of-accounts screen.
        Assert.Equal("chart-of-accounts", (await Ok(host.SendAsync(new GetEntryScreenQuery(opening.Id)))).Route);
    }
}
