/*
 * Tests landed costs on a purchase. The charge is previewed by value or by quantity. On posting,
 * each product's share goes to stock in proportion to the units still on hand, and the rest goes
 * to 5101005. A charge can be owed to a supplier, and cancelling takes everything back off.
 */
using Lornelor.Application.Features.Inventory;
using Lornelor.Application.Features.Purchases;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class LandedCostTests
{
    [Fact]
    public async Task Landed_cost_raises_the_cost_of_stock_held_sends_the_rest_to_cost_of_sales_and_cancels()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        // Goods of 10 × 10 + 10 × 30 = 400.
        var bill = Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier,
            [new DocumentLineInput(shop.Widget, 10m, 10m), new DocumentLineInput(shop.Gadget, 10m, 30m)])));
        // Takes out 5 widgets, so half the widgets are gone before the cost arrives.
        Ok(await host.SendAsync(new PostStockAdjustmentCommand(shop.Main, [new AdjustmentLine(shop.Widget, -5m)])));

        // Purchases from yesterday to today matching "acme" give this bill with its 400 of goods.
        var picks = Ok(await host.SendAsync(new GetLandedCostPurchasesQuery(DateTime.Today.AddDays(-1), DateTime.Today, "acme")));
        Assert.Equal((bill.Id, 400m), (Assert.Single(picks).Id, picks[0].GoodsValue));

        // By value 100 falls 25 / 75; half the widgets are gone, so 12.50 of theirs goes to cost of sales.
        var preview = Ok(await host.SendAsync(new PreviewLandedCostQuery([bill.Id], 100m, LandedSpread.ByValue)));
        var widget = preview.Single(a => a.ProductId == shop.Widget);
        Assert.Equal((25m, 5m, 12.5m, 12.5m), (widget.Share, widget.OnHand, widget.ToStock, widget.ToCostOfSales));
        Assert.Equal(75m, preview.Single(a => a.ProductId == shop.Gadget).ToStock);
        var byQty = Ok(await host.SendAsync(new PreviewLandedCostQuery([bill.Id], 100m, LandedSpread.ByQuantity)));
        // By quantity, 10 units of each item splits the 100 into 50 each.
        Assert.All(byQty, a => Assert.Equal(50m, a.Share));

        // With no account code but a supplier and bill number, the charge is owed to that
        // supplier.
        var id = Ok(await host.SendAsync(new PostLandedCostCommand(DateTime.Today, [bill.Id],
            [new LandedCharge("Freight", 100m, "", shop.Supplier, BillNumber: "FR-9")], LandedSpread.ByValue, null)));
        var costs = Ok(await host.SendAsync(new GetCurrentStockQuery(shop.Main)));
        // Widget: (5 × 10 + 12.5) / 5 = 12.5; gadget: (10 × 30 + 75) / 10 = 37.5.
        Assert.Equal([12.5m, 37.5m], costs.Select(c => c.AverageCost).Order());
        // 350 is the 400 bill less the 5 widgets at 10 taken out, plus the 87.5 added to stock.
        Assert.Equal(350m + 87.5m, await shop.Net("1104001"));
        // 50 from the adjustment plus the 12.5 share on widgets already gone.
        Assert.Equal(50m + 12.5m, await shop.Net("5101005"));
        // The 400 bill plus the 100 charge, both owed to the supplier.
        Assert.Equal(-500m, await shop.Net("2101001"));
        Assert.Equal(500m, await shop.Read(db => db.Suppliers.Where(s => s.Id == shop.Supplier).Select(s => s.OutstandingBalance).FirstAsync()));
        var doc = Assert.Single(Ok(await host.SendAsync(new GetLandedCostsQuery())));
        // The first landed cost is numbered LCV-00001 and shows whom it is owed to.
        Assert.Equal((id, "LCV-00001", 100m, "Owed to Acme Supply (bill FR-9)"), (doc.Id, doc.DocumentNumber, doc.Total, doc.OwedTo));
        await shop.AssertBooksBalance();

        // A landed cost with no purchases chosen is rejected.
        Assert.Equal("Choose the purchases the costs came on.", (await host.SendAsync(new PostLandedCostCommand(DateTime.Today, [],
            [new LandedCharge("Freight", 10m, "1101001")], LandedSpread.ByValue, null))).Error);
        // Cancelling takes the cost back off the stock and the charge off the supplier.
        Ok(await host.SendAsync(new CancelLandedCostCommand(id, DateTime.Today)));
        // Average costs return to the bill's prices.
        Assert.Equal([10m, 30m], Ok(await host.SendAsync(new GetCurrentStockQuery(shop.Main))).Select(c => c.AverageCost).Order());
        Assert.Equal(350m, await shop.Net("1104001"));
        Assert.Equal(-400m, await shop.Net("2101001"));
        Assert.Equal(400m, await shop.Read(db => db.Suppliers.Where(s => s.Id == shop.Supplier).Select(s => s.OutstandingBalance).FirstAsync()));
        // Cancelled landed costs drop out of the list.
        Assert.Empty(Ok(await host.SendAsync(new GetLandedCostsQuery())));
        await shop.AssertBooksBalance();
        // Cancelling again finds nothing.
        Assert.Equal("Landed cost not found.", (await host.SendAsync(new CancelLandedCostCommand(id, DateTime.Today))).Error);
    }
}
