/*
 * Exercises monthly closing stock. Figures are saved per month and can be frozen, months can be
 * filled from a basis, and a closing figure is posted as an adjustment to 1104001. Each row is
 * keyed by its month end, and the posted value is measured against the books value built from the
 * 800 stock journal.
 */
using Lornelor.Application.Features.Accounting;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class ClosingStockTests
{
    [Fact]
    public async Task Closing_stock_is_saved_frozen_filled_and_posted_against_the_books()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        await JournalAsync(host, Day, "Stock bought", Dr("1104001", 800m), Cr("1101001", 800m));
        var month = new DateTime(Day.Year, Day.Month, 1);
        var monthEnd = month.AddMonths(1).AddDays(-1);
        // Six months after the month start serves as the date for reading the month rows and for
        // the fill.
        var yearEnd = month.AddMonths(6);

        // This date and the month start fall in the same month, so the later 750 replaces the 700
        // on the row dated at month end.
        Assert.True((await host.SendAsync(new SaveClosingStockCommand(month.AddDays(4), 700m, false))).IsSuccess);
        Assert.Contains("below zero", (await host.SendAsync(new SaveClosingStockCommand(month, -1m, false))).Error);
        Assert.True((await host.SendAsync(new SaveClosingStockCommand(month, 750m, true))).IsSuccess);
        // Once a month is frozen, saving a new figure for it is refused.
        Assert.Contains("is frozen", (await host.SendAsync(new SaveClosingStockCommand(month, 760m, true))).Error);
        var row = (await Ok(host.SendAsync(new GetClosingStockQuery(yearEnd)))).Single(m => m.Month.Date == monthEnd);
        Assert.Equal((750m, true), (row.Entered, row.Frozen));

        var fill = await Ok(host.SendAsync(new FillClosingStockCommand(yearEnd, ClosingStockBasis.Books)));
        Assert.Contains(monthEnd, fill.Frozen.Select(d => d.Date));
        // The fill lists the frozen month among its frozen months, and a gross profit ratio of 120
        // is refused.
        Assert.Contains("gross profit ratio", await Refused(host.SendAsync(new FillClosingStockCommand(yearEnd, ClosingStockBasis.GpRatio, 120m))));

        // Posting twice replaces the first figure rather than adding to it.
        var posted = await Ok(host.SendAsync(new PostClosingStockCommand(Day, 650m)));
        // Books value 800 and posted 650 give an adjustment of 650 - 800 = -150. Posting 600
        // afterwards leaves 600 on the account, not 450, and the read still shows a books value of
        // 800.
        Assert.Equal((800m, 650m, -150m), (posted.BooksValue, posted.PostedValue, posted.Adjustment));
        await Ok(host.SendAsync(new PostClosingStockCommand(Day, 600m)));
        Assert.Equal(600m, (await AccountAsync(host, "1104001")).CurrentBalance);
        var read = await Ok(host.SendAsync(new GetClosingStockAdjustmentQuery(Day)));
        Assert.Equal((800m, 600m), (read.BooksValue, read.PostedValue));
        Assert.Contains("below zero", await Refused(host.SendAsync(new PostClosingStockCommand(Day, -5m))));
    }
}
