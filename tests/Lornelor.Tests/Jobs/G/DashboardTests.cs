/*
 * Checks the dashboard and its cache. The first home read is live and the second comes from the
 * cache. Posting sales invoices marks the cache stale, so the next read is live again and counts
 * both sales. The summary, the owner's day summary, the seven-day sales and purchase charts and
 * the alerts are read after that. A sale dated tomorrow does not add to today's figures.
 */
using Lornelor.Application.Features.Dashboard;
using Lornelor.Application.Features.Dashboard.Queries;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class DashboardTests
{
    [Fact]
    public async Task Dashboard_shows_todays_sale_and_refreshes_after_posting()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);

        var first = (await host.SendAsync(new GetDashboardHomeQuery())).Value;
        Assert.False(first.ServedFromCache);
        Assert.Equal(0m, first.Summary.SalesToday);
        Assert.True((await host.SendAsync(new GetDashboardHomeQuery())).Value.ServedFromCache);

        var a = await s.SellAsync(host, DateTime.Today);
        // The default sale comes to 200, and 5 pens and 1 ink bottle come to 100, so today's sales
        // total 300.
        var b = await s.SellAsync(host, DateTime.Today, penQty: 5, inkQty: 1);

        // The invoice request marks the cached home stale, so the next read is live.
        var home = (await host.SendAsync(new GetDashboardHomeQuery())).Value;
        Assert.False(home.ServedFromCache);
        Assert.Equal((a.TotalAmount + b.TotalAmount, 2), (home.Summary.SalesToday, home.Summary.SalesTodayCount));
        Assert.Equal("Test Traders", home.CompanyName);
        Assert.Equal(2, home.RecentInvoices.Count);

        var summary = (await host.SendAsync(new GetDashboardSummaryQuery())).Value;
        // The month's sales are 200 + 100 = 300, all from the one seed customer and still unpaid.
        Assert.Equal((300m, 1, 1), (summary.SalesMonth, summary.ActiveCustomers, summary.ActiveSuppliers));
        Assert.Equal(300m, summary.CustomerReceivables);

        var day = (await host.SendAsync(new GetOwnerDaySummaryQuery())).Value;
        Assert.Equal((2, 300m, 300m, 300m), (day.Bills, day.Sales, day.OnCredit, day.CustomersOwe));
        // Pens are 10 + 5 = 15 at 10 each, or 150. Ink is 2 + 1 = 3 at 50 each, or 150.
        Assert.Equal(new[] { ("Blue Pen", 15m, 150m), ("Ink Bottle", 3m, 150m) }, day.TopItems.OrderBy(t => t.Name).Select(t => (t.Name, t.Quantity, t.Amount)));
        Assert.Contains("2 bills", day.Text);

        var chart = (await host.SendAsync(new GetInvoiceChartDataQuery(7))).Value;
        // Asking for 7 gives 7 points, which together hold today's 300.
        Assert.Equal(7, chart.Count);
        Assert.Equal(300m, chart.Sum(p => p.Amount));
        // No purchases were entered, so the purchase chart sums to 0.
        Assert.Equal(0m, (await host.SendAsync(new GetPurchaseChartDataQuery(7))).Value.Sum(p => p.Amount));
        Assert.True((await host.SendAsync(new GetDashboardAlertsQuery())).IsSuccess);

        // A bill dated tomorrow is not one of today's sales.
        await s.SellAsync(host, DateTime.Today.AddDays(1));
        summary = (await host.SendAsync(new GetDashboardSummaryQuery())).Value;
        // Today's total and count stay at 300 and 2.
        Assert.Equal((300m, 2), (summary.SalesToday, summary.SalesTodayCount));
    }
}
