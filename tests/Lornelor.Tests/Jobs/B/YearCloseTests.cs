/*
 * Walks one financial year through preview, close and reopen against a sample year whose income is
 * 500 and expenses 400. Closing must zero the profit and loss accounts, park the 100 profit in
 * 3101003, open the next year and block postings dated inside the closed span. Reopening must
 * reverse all of that and let such postings through again.
 */
using Lornelor.Application.Features.Accounting;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class YearCloseTests
{
    [Fact]
    public async Task Closing_moves_the_profit_to_retained_earnings_locks_the_books_and_reopen_undoes_it()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        await SampleYearAsync(host, Day);
        // Yesterday is the latest year end that can close, because a year end of today or later is
        // still running.
        var yearEnd = DateTime.Today.AddDays(-1);

        var preview = await Ok(host.SendAsync(new GetYearEndPreviewQuery(yearEnd)));
        // Net profit is income minus expenses: 500 - 400 = 100.
        Assert.Equal((500m, 400m, 100m, true), (preview.Income, preview.Expenses, preview.NetProfit, preview.CanClose));
        Assert.False((await Ok(host.SendAsync(new GetYearEndPreviewQuery(DateTime.Today.AddDays(5))))).CanClose);
        Assert.Contains("last day has passed", await Refused(host.SendAsync(new CloseFinancialYearCommand(DateTime.Today.AddDays(5)))));
        // On the year's last day itself that day is still running, so it can't be closed yet.
        Assert.False((await Ok(host.SendAsync(new GetYearEndPreviewQuery(DateTime.Today)))).CanClose);
        Assert.Contains("last day has passed", await Refused(host.SendAsync(new CloseFinancialYearCommand(DateTime.Today))));

        var closed = await Ok(host.SendAsync(new CloseFinancialYearCommand(yearEnd)));
        Assert.Equal(100m, closed.NetProfit);
        foreach (var code in new[] { "4101001", "6101002", "6101003" })
            Assert.Equal(0m, (await AccountAsync(host, code)).CurrentBalance);
        Assert.Equal(100m, (await AccountAsync(host, "3101003")).CurrentBalance);
        Assert.Equal(1100m, (await AccountAsync(host, "1101001")).CurrentBalance);
        // Closing opens the following year, which starts the day after the closed year end.
        Assert.True(await ReadAsync(host, db => db.FinancialYears.AnyAsync(y => y.StartDate == yearEnd.AddDays(1))));
        var tb = await Ok(host.SendAsync(new GetTrialBalanceQuery()));
        // The closing entries must keep the trial balance level.
        Assert.Equal(tb.Sum(l => l.Debit), tb.Sum(l => l.Credit));

        // Day lies inside the closed year, so a journal dated on it is refused.
        Assert.Contains("closed up to", await Refused(host.SendAsync(new CreateManualJournalCommand(Day, "late", [Dr("6101002", 5m), Cr("1101001", 5m)]))));
        Assert.Contains("already closed", await Refused(host.SendAsync(new CloseFinancialYearCommand(yearEnd))));

        var years = await Ok(host.SendAsync(new GetFinancialYearsQuery()));
        Assert.True(years.Single().CanReopen);
        await Ok(host.SendAsync(new ReopenFinancialYearCommand(closed.Id)));
        Assert.Equal(500m, (await AccountAsync(host, "4101001")).CurrentBalance);
        Assert.Equal(0m, (await AccountAsync(host, "3101003")).CurrentBalance);
        // With the closing entries gone, the profit and loss report for the span still ends at
        // 100.
        Assert.Equal(100m, (await Ok(host.SendAsync(new GetProfitAndLossQuery(Day, yearEnd)))).Last().Amount);
        Assert.Contains("not closed", await Refused(host.SendAsync(new ReopenFinancialYearCommand(closed.Id))));
        // After reopening, the same late journal posts without error.
        await JournalAsync(host, Day, "after reopen", Dr("6101002", 5m), Cr("1101001", 5m));
    }
}
