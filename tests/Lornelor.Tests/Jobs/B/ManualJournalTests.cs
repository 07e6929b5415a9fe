/*
 * Posts a three-line manual journal and checks its lines and account balances. It then sends an
 * unknown account, a heading account and an unbalanced journal, and checks that each is turned
 * away without changing the books.
 */
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Exceptions;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class ManualJournalTests
{
    [Fact]
    public async Task Several_lines_post_one_balanced_entry_and_bad_lines_are_refused()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();

        // Debits of 300 and 100 balance the single credit of 400.
        var id = await JournalAsync(host, Day, "Rent and utilities", Dr("6101002", 300m), Dr("6101003", 100m), Cr("1101001", 400m));

        var entry = await ReadAsync(host, db => db.JournalEntries.Include(e => e.Lines).AsNoTracking().SingleAsync(e => e.Id == id));
        Assert.Equal(3, entry.Lines.Count);
        Assert.Equal(400m, entry.Lines.Sum(l => l.DebitAmount));
        Assert.Equal(400m, entry.Lines.Sum(l => l.CreditAmount));
        Assert.Equal(300m, (await AccountAsync(host, "6101002")).CurrentBalance);
        // Cash carries the 400 credit as a negative balance.
        Assert.Equal(-400m, (await AccountAsync(host, "1101001")).CurrentBalance);

        Assert.Contains("no account 9999", await Refused(host.SendAsync(new CreateManualJournalCommand(Day, "x", [Dr("9999", 5m), Cr("1101001", 5m)]))));
        Assert.Contains("heading", await Refused(host.SendAsync(new CreateManualJournalCommand(Day, "x", [Dr("1101", 5m), Cr("1101001", 5m)]))));
        // An unbalanced journal throws BusinessRuleViolationException rather than returning a
        // refused result, as the two cases above do.
        Assert.Contains("not balanced", (await Assert.ThrowsAsync<BusinessRuleViolationException>(() => host.SendAsync(new CreateManualJournalCommand(Day, "x", [Dr("6101002", 50m), Cr("1101001", 40m)])))).Message);
        // All three bad journals leave just the first entry and the 300 balance in place.
        Assert.Equal(1, await ReadAsync(host, db => db.JournalEntries.CountAsync()));
        Assert.Equal(300m, (await AccountAsync(host, "6101002")).CurrentBalance);
    }
}
