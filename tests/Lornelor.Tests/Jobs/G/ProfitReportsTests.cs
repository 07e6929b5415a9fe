/*
 * Checks the profit reports by item, by customer, for one item, for one customer and by tag,
 * against two sales, a partial return and a purchase. Sales are priced at 10 a pen and 50 a bottle
 * against costs of 6 and 30, so each figure traces back to the seeded prices.
 */
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Reporting;
using Lornelor.Application.Features.Returns;
using Lornelor.Application.Features.Sales;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class ProfitReportsTests
{
    [Fact]
    public async Task Profit_by_item_customer_and_tag_nets_returns_against_stock_cost()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        var today = DateTime.Today;
        // Builds an invoice for the given pens and bottles under a tag, due 30 days after its
        // date.
        CreateFullSalesInvoiceCommand Sale(int pens, int inks, string tag, DateTime date) => new(s.Customer, s.Warehouse,
            [new DocumentLineInput(s.Pen, pens, 10m), new DocumentLineInput(s.Ink, inks, 50m)],
            InvoiceDate: date, DueDate: date.AddDays(30), Extras: new SalesInvoiceExtrasInput(Tag: tag));
        // 200 (cost 60 + 60) and 100 (cost 30 + 30); tags differing only in case share one row.
        var a = GSeed.Ok(await host.SendAsync(Sale(10, 2, "North", today)));
        GSeed.Ok(await host.SendAsync(Sale(5, 1, "north", today.AddDays(-1))));
        // 4 pens come back from the first invoice: 40 returned, 24 of stock cost given back.
        GSeed.Ok(await host.SendAsync(new CreateSalesReturnCommand(a.Id, [new(s.Pen, 4)])));
        // The purchase tagged City adds a tag but no sales.
        GSeed.Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(s.Supplier, [new DocumentLineInput(s.Pen, 10, 6m)],
            WarehouseId: s.Warehouse, Tag: "City")));

        var byItem = GSeed.Ok(await host.SendAsync(new GetProfitReportQuery(ProfitView.ByItem)));
        // Rows come in code order. Pens: 15 sold less 4 returned is 11, cost 90 less 24 is 66, and
        // profit is 150 - 40 - 66 = 44. Ink: 3 sold for 150 at a cost of 90, profit 60.
        Assert.Equal(new[] { ("INK", 3m, 150m, 0m, (decimal?)90m, (decimal?)60m), ("PEN", 11m, 150m, 40m, 66m, 44m) },
            byItem.Select(r => (r.Code!, r.Quantity, r.Sales, r.Returns, r.Cost, r.Profit)));
        Assert.Equal(today, byItem[1].LastDate);

        var byCustomer = Assert.Single(GSeed.Ok(await host.SendAsync(new GetProfitReportQuery(ProfitView.ByCustomer))));
        // Net sales are 300 - 40 = 260, profit is 60 + 44 = 104, and the margin is 104 / 260 =
        // 40%.
        Assert.Equal(("C1", "Ali Stores", 260m, (decimal?)104m, (decimal?)40.0m), (byCustomer.Code, byCustomer.Name, byCustomer.NetSales, byCustomer.Profit, byCustomer.MarginPercent));

        Assert.Equal("Choose an item.", (await host.SendAsync(new GetProfitReportQuery(ProfitView.OneItem))).Error);
        var pen = Assert.Single(GSeed.Ok(await host.SendAsync(new GetProfitReportQuery(ProfitView.OneItem, ProductId: s.Pen))));
        Assert.Equal((110m, (decimal?)44m), (pen.NetSales, pen.Profit));
        // Starting today, only invoice a counts: pens 100 - 40 = 60 at a cost of 60 - 24 = 36, and
        // ink 100 at a cost of 60.
        var todayOnly = GSeed.Ok(await host.SendAsync(new GetProfitReportQuery(ProfitView.OneCustomer, FromDate: today, CustomerId: s.Customer)));
        Assert.Equal(new[] { ("INK", 100m, (decimal?)60m), ("PEN", 60m, 36m) }, todayOnly.Select(r => (r.Code!, r.NetSales, r.Cost)));

        var tag = Assert.Single(GSeed.Ok(await host.SendAsync(new GetProfitByTagQuery())));
        // North totals both invoices: cost 156 is 90 + 66, and profit is 300 - 40 - 156 = 104.
        Assert.Equal(("North", 300m, 40m, 156m, 0m, 0m, 104m), (tag.Tag, tag.Sales, tag.Returns, tag.Cost, tag.Charges, tag.Expenses, tag.Profit));
        Assert.Equal(200m, Assert.Single(GSeed.Ok(await host.SendAsync(new GetProfitByTagQuery(FromDate: today)))).Sales);
        // Lowercased before comparing, since the stored casing is not asserted.
        Assert.Equal(new[] { "city", "north" }, GSeed.Ok(await host.SendAsync(new GetTagsQuery())).Select(t => t.ToLowerInvariant()));
    }
}
