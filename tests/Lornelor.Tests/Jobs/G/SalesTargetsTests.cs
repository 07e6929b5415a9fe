/*
 * Covers sales targets from validation through measurement, copying to the next month and
 * deletion. Two sales through a route tied to a salesman give 300 in value and 15 pens, against
 * which a value target and a pen quantity target are scored. Copying and deleting both go through
 * ChangeSalesTargetsCommand, which takes a target id to delete or a source month to copy from.
 */
using Lornelor.Application.Features.Distribution;
using Lornelor.Application.Features.Payroll;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class SalesTargetsTests
{
    [Fact]
    public async Task Targets_are_set_measured_against_sales_copied_and_removed()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        var salesman = GSeed.Ok(await host.SendAsync(new CreateEmployeeCommand("E1", "Nadeem", "Salesman", 30000m)));
        var route = GSeed.Ok(await host.SendAsync(new SaveSalesRouteCommand(null, "R1", "North", null, null, salesman)));
        await host.SendAsync(new SaveShopDistributionCommand([new ShopDistributionInput(s.Customer, route, null, null)]));
        await s.SellAsync(host, DateTime.Today);
        await s.SellAsync(host, DateTime.Today, 5, 1);
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        // A negative value target is refused with this message.
        Assert.Equal("A target can't be below zero.", (await host.SendAsync(new SaveSalesTargetCommand(null, month, salesman, null, null, -1m, 0m))).Error);
        // A quantity target with neither an item nor an item group is refused.
        Assert.Equal("A quantity target is for an item or an item group: choose one.",
            (await host.SendAsync(new SaveSalesTargetCommand(null, month, salesman, null, null, 0m, 5m))).Error);
        // Saved with a mid-month date, this target is still found by the first-of-month query
        // below and still blocks the duplicate check, so dates are taken as their month.
        var whole = GSeed.Ok(await host.SendAsync(new SaveSalesTargetCommand(null, month.AddDays(16), salesman, null, null, 600m, 0m)));
        GSeed.Ok(await host.SendAsync(new SaveSalesTargetCommand(null, month, salesman, s.Pen, null, 0m, 20m)));
        // A second whole-sales target for the same salesman and month is refused even though its
        // day differs.
        Assert.Equal("This salesman has this target for the month already; change that one.",
            (await host.SendAsync(new SaveSalesTargetCommand(null, month, salesman, null, null, 1m, 0m))).Error);

        var targets = (await host.SendAsync(new GetSalesTargetsQuery(month))).Value;
        var all = targets.Single(t => t.Id == whole);
        // Achieved value 300 against the 600 target gives 50%.
        Assert.Equal(("All sales", "Nadeem", 300m, 50m), (all.For, all.Salesman, all.AchievedValue, all.ValuePercent));
        var pen = targets.Single(t => t.ProductId == s.Pen);
        // 15 pens sold (10 + 5) against a target of 20 gives 75%.
        Assert.Equal(("Blue Pen", 15m, 75m), (pen.For, pen.AchievedQuantity, pen.QuantityPercent));

        // Copying this month's two targets makes two in the next month; repeating the copy adds
        // none, since they exist there already.
        Assert.Equal(2, (await host.SendAsync(new ChangeSalesTargetsCommand(null, CopyFromMonth: month))).Value);
        Assert.Equal(0, (await host.SendAsync(new ChangeSalesTargetsCommand(null, CopyFromMonth: month))).Value);
        var next = (await host.SendAsync(new GetSalesTargetsQuery(month.AddMonths(1)))).Value;
        Assert.Equal(2, next.Count);
        // No sales fall in the next month, so every copied target starts at zero achieved.
        Assert.All(next, t => Assert.Equal(0m, t.AchievedValue + t.AchievedQuantity));
        // Passing a target id deletes it and returns 1; a second delete of the same id fails with
        // not found.
        Assert.Equal(1, (await host.SendAsync(new ChangeSalesTargetsCommand(whole))).Value);
        Assert.Equal("Target not found.", (await host.SendAsync(new ChangeSalesTargetsCommand(whole))).Error);
        // Only the pen target is left in this month, while its copies in the next month are
        // untouched.
        Assert.Single((await host.SendAsync(new GetSalesTargetsQuery(month))).Value);
    }
}
