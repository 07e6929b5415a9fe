/*
 * Checks that moving an account's entries within a date range shifts those postings to another
 * leaf account and leaves entries outside the range where they were. A preview first reports the
 * count and totals, then the move runs and is recorded in the move log. A set of bad requests
 * shows what the move refuses outright and what the preview only flags.
 */
using Lornelor.Application.Features.Accounting;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class AccountMovesTests
{
    [Fact]
    public async Task Entries_in_the_range_move_to_an_account_of_the_same_class()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        var admin = (await Ok(host.SendAsync(new GetChartTreeQuery()))).Single(a => a.Code == "6101");
        var fuel = await Ok(host.SendAsync(new SaveAccountCommand(null, admin.Id, "6101050", "Fuel", false)));
        var diesel = await Ok(host.SendAsync(new SaveAccountCommand(null, admin.Id, "6101051", "Diesel", false)));
        await JournalAsync(host, Day, "Fuel 1", Dr("6101050", 100m), Cr("1101001", 100m));
        await JournalAsync(host, Day, "Fuel 2", Dr("6101050", 40m), Cr("1101001", 40m));
        // Dated twenty days earlier, this entry falls outside the range and must stay on 6101050.
        await JournalAsync(host, Day.AddDays(-20), "Fuel old", Dr("6101050", 7m), Cr("1101001", 7m));

        // The range Day-1 to Day catches the 100 and 40 debits: 2 entries, 140 debit, 0 credit.
        var preview = await Ok(host.SendAsync(new PreviewAccountMoveQuery(fuel, diesel, Day.AddDays(-1), Day)));
        Assert.Equal((2, 140m, 0m, (string?)null), (preview.Entries, preview.Debit, preview.Credit, preview.Problem));
        Assert.Equal(2, await Ok(host.SendAsync(new MoveAccountEntriesCommand(fuel, diesel, Day.AddDays(-1), Day))));
        // After the move, 6101050 keeps only the older 7 and 6101051 holds the 140.
        Assert.Equal((7m, 140m), ((await AccountAsync(host, "6101050")).CurrentBalance, (await AccountAsync(host, "6101051")).CurrentBalance));
        Assert.Equal(140m, (await Ok(host.SendAsync(new GetGeneralLedgerQuery("6101051")))).Sum(l => l.Debit));
        Assert.StartsWith(AccountMoves.AuditLine + "2 entries", (await Ok(host.SendAsync(new GetAccountMovesQuery()))).Single().What);

        Assert.Contains("two different", await Refused(host.SendAsync(new MoveAccountEntriesCommand(fuel, fuel, Day, Day))));
        Assert.Contains("after the 'to' date", await Refused(host.SendAsync(new MoveAccountEntriesCommand(fuel, diesel, Day, Day.AddDays(-1)))));
        // A group such as 6101 cannot take moved entries.
        Assert.Contains("not groups", await Refused(host.SendAsync(new MoveAccountEntriesCommand(fuel, admin.Id, Day, Day))));
        var bank = (await AccountAsync(host, "1102001")).Id;
        // Moving to 1102001 is not refused at preview time; the preview reports a Problem instead.
        Assert.NotNull((await Ok(host.SendAsync(new PreviewAccountMoveQuery(fuel, bank, Day, Day)))).Problem);
    }
}
