/*
 * Sets an accounting period that starts last month and closes that month. It then checks that
 * postings dated in the closed month are refused, both by the journal itself and by a document
 * that posts through the pipeline. Today stays open throughout. After every month is reopened, a
 * posting dated last month goes through.
 */
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.FixedAssets;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class PeriodAndMonthClosingTests
{
    [Fact]
    public async Task A_closed_month_refuses_postings_dated_in_it_until_reopened()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        var thisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var lastMonth = thisMonth.AddMonths(-1);

        var period = await Ok(host.SendAsync(new SetAccountingPeriodCommand(lastMonth)));
        // The period ends one year less one day after its start.
        Assert.Equal((lastMonth, lastMonth.AddYears(1).AddDays(-1)), (period.Start, period.End));
        var read = await Ok(host.SendAsync(new GetAccountingPeriodQuery()));
        Assert.Equal((period.Start, period.End, (DateTime?)null), (read.Start, read.End, read.ClosedUntil));

        // The current month has not ended, so it cannot be closed.
        Assert.Contains("Only a month that has ended", await Refused(host.SendAsync(new SetMonthClosingCommand(thisMonth, false))));
        Assert.StartsWith("Closed up to", await Ok(host.SendAsync(new SetMonthClosingCommand(lastMonth, false))));
        // Closing a date inside the month that is already closed changes nothing.
        Assert.Equal("Nothing changed.", await Ok(host.SendAsync(new SetMonthClosingCommand(lastMonth.AddDays(9), false))));
        var closing = await Ok(host.SendAsync(new GetMonthClosingQuery()));
        // The closing runs to the last day of last month, with one entry in the history.
        Assert.Equal((thisMonth.AddDays(-1), 1), (closing.ClosedUpTo!.Value, closing.History.Count));

        // The journal's own check and the pipeline's (for a document that posts) both turn it away.
        Assert.Contains("is closed", await Refused(host.SendAsync(new CreateManualJournalCommand(lastMonth.AddDays(3), "x", [Dr("6101002", 5m), Cr("1101001", 5m)]))));
        Assert.Contains("is closed", await Refused(host.SendAsync(new CreateFixedAssetCommand("Desk", lastMonth.AddDays(3), 900m, 5, FundingAccountCode: "1101001"))));
        await JournalAsync(host, DateTime.Today, "today is open", Dr("6101002", 5m), Cr("1101001", 5m));

        // Passing null reopens every closed month.
        Assert.Equal("Reopened every month", await Ok(host.SendAsync(new SetMonthClosingCommand(null, false))));
        await JournalAsync(host, lastMonth.AddDays(3), "reopened", Dr("6101002", 5m), Cr("1101001", 5m));
        // The 5 posted today and the 5 posted in the reopened month make 10.
        Assert.Equal(10m, (await AccountAsync(host, "6101002")).CurrentBalance);
    }
}
