/*
 * Checks the budget-versus-actual report. Budgets are set per account and year, actuals come from
 * posted journals, and variance is budget minus actual. The tests also show that an earlier year
 * and the year-end closing entry leave the figures alone, and that a debit to 4101099 counts as
 * that account's actual.
 */
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Budgeting;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class BudgetTests
{
    [Fact]
    public async Task Budget_against_posted_actuals_with_variance()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        await SampleYearAsync(host, Day);
        var year = Day.Year;

        Assert.True((await host.SendAsync(new SetBudgetEntryCommand(year, "6101002", 900m))).IsSuccess);
        // Setting the same account again replaces 900 with 1,000 rather than adding to it.
        Assert.True((await host.SendAsync(new SetBudgetEntryCommand(year, "6101002", 1000m))).IsSuccess);
        Assert.True((await host.SendAsync(new SetBudgetEntryCommand(year, "4101001", 2000m))).IsSuccess);
        // Only postable accounts take a budget: the 6101 heading and an unknown code are both
        // refused.
        Assert.Contains("heading", (await host.SendAsync(new SetBudgetEntryCommand(year, "6101", 5m))).Error);
        Assert.Contains("no account", (await host.SendAsync(new SetBudgetEntryCommand(year, "999", 5m))).Error);

        var rows = await Ok(host.SendAsync(new GetBudgetVsActualQuery(year)));
        // Only budgeted accounts appear, ordered by code; 6101003 has 100 of actuals but no
        // budget, so it gets no row. Variance is 2,000 - 500 = 1,500 and 1,000 - 300 = 700.
        Assert.Equal(
            [("4101001", 2000m, 500m, 1500m), ("6101002", 1000m, 300m, 700m)],
            rows.Select(r => (r.AccountCode, r.Budget, r.Actual, r.Variance)));
        Assert.Empty(await Ok(host.SendAsync(new GetBudgetVsActualQuery(year - 1))));

        // The year-end closing entry is no income or expense of the year.
        await Ok(host.SendAsync(new CloseFinancialYearCommand(DateTime.Today.AddDays(-1))));
        Assert.Equal(rows, await Ok(host.SendAsync(new GetBudgetVsActualQuery(year))));
    }

    [Fact]
    public async Task Sales_returns_count_against_their_budget_as_debits()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        await JournalAsync(host, Day, "Refund", Dr("4101099", 300m), Cr("3101001", 300m));
        Assert.True((await host.SendAsync(new SetBudgetEntryCommand(Day.Year, "4101099", 1000m))).IsSuccess);

        var row = (await Ok(host.SendAsync(new GetBudgetVsActualQuery(Day.Year)))).Single();
        // The 300 debited to 4101099 counts as 300 of actuals against a 1,000 budget, leaving 700.
        Assert.Equal((300m, 700m), (row.Actual, row.Variance));
    }
}
