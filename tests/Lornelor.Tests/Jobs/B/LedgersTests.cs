using Lornelor.Application.Features.Accounting;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class LedgersTests
{
    [Fact]
    public async Task Posted_journals_show_in_ledger_registers_and_cash_book_with_running_balances()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        await SampleYearAsync(host, Day);

        var ledger = await Ok(host.SendAsync(new GetGeneralLedgerQuery("1101001", Day, Day)));
        Assert.Equal([1000m, 0m, 500m], ledger.Select(l => l.Debit));
        Assert.Equal(400m, ledger.Sum(l => l.Credit));
        Assert.Equal(ledger, await Ok(host.SendAsync(new GetCashBookQuery(Day, Day))));
        Assert.Equal(7, (await Ok(host.SendAsync(new GetGeneralLedgerQuery()))).Count);

        var cash = await AccountAsync(host, "1101001");
        var register = await Ok(host.SendAsync(new GetAccountRegisterQuery(cash.Id, Day)));
        Assert.Equal([1000m, 600m, 1100m], register.Lines.Select(l => l.RunningBalance));
        Assert.Equal(0m, register.OpeningBalance);
        Assert.Equal(1100m, register.ClosingBalance);
        Assert.Contains("heading", await Refused(host.SendAsync(new GetAccountRegisterQuery((await AccountAsync(host, "1101")).Id))));

        var journal = await Ok(host.SendAsync(new GetJournalRegisterQuery(Day, Day)));
        Assert.Equal(3, journal.Total);
        Assert.Contains(journal.Entries, e => e.Description == "Rent and utilities" && e.Amount == 400m && e.Kind == JournalKinds.Journals);
        Assert.Single((await Ok(host.SendAsync(new GetJournalRegisterQuery(null, Day, Search: "sales")))).Entries);

        var recent = await Ok(host.SendAsync(new GetJournalEntriesQuery(2)));
        Assert.Equal(2, recent.Count);
        Assert.Equal(
            "This entry has no screen of its own.",
            await Refused(host.SendAsync(new GetEntryScreenQuery(journal.Entries[0].Id))));
        Assert.Equal("Entry not found.", await Refused(host.SendAsync(new GetEntryScreenQuery(Guid.NewGuid()))));
    }
}
