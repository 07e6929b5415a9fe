/*
 * Drives a stock count from start to finish through the host's command pipeline. Opening stock
 * sets the system quantities, and a count is then started, filled in, posted, and cancelled after
 * a purchase has moved the average cost. Each result is unwrapped with Ok, and refusals are read
 * from Error. After every posting step the assertions check stock on hand, the net of account
 * 1104001, and that the books still balance. The last part shows that closing a month after a
 * count was saved stops that count from being posted.
 */
using Lornelor.Application.Features.Inventory;
using Lornelor.Domain.Entities;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class StockCountTests
{
    [Fact]
    public async Task Count_start_save_post_books_the_difference_and_cancel_undoes_it()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        Ok(await host.SendAsync(new PostOpeningStockCommand(shop.Main,
            [new OpeningStockLine(shop.Widget, 10m, 4m), new OpeningStockLine(shop.Gadget, 5m, 8m)])));
        var today = DateTime.Today.AddDays(-2);

        var count = Ok(await host.SendAsync(new StartStockCountCommand(shop.Main, today, Notes: "Year end")));
        // OrderBy on a bool puts false first, so the line coded G-1 comes last, and the system
        // quantities read 10 then 5 from the opening stock.
        Assert.Equal([10m, 5m], count.Lines.OrderBy(l => l.Code == "G-1").Select(l => l.SystemQuantity));
        Assert.Equal("Enter what was counted first.", (await host.SendAsync(new PostStockCountCommand(count.Id))).Error);

        count = Ok(await host.SendAsync(new SaveStockCountCommand(count.Id, today, "Year end",
            new Dictionary<Guid, decimal?> { [shop.Widget] = 8m, [shop.Gadget] = 6m })));
        Assert.Equal(2, count.Differences);
        var posted = Ok(await host.SendAsync(new PostStockCountCommand(count.Id)));
        // The shortage is 2 widgets at cost 4 = 8, and the surplus is 1 gadget at cost 8 = 8.
        Assert.Equal((StockCountStatus.Posted, 8m, 8m), (posted.Status, posted.ShortageValue, posted.SurplusValue));
        Assert.Equal((8m, 6m), (await shop.OnHand(shop.Widget, shop.Main), await shop.OnHand(shop.Gadget, shop.Main)));
        // 8 widgets at 4 plus 6 gadgets at 8 gives 32 + 48 = 80.
        Assert.Equal(80m, await shop.Net("1104001"));
        await shop.AssertBooksBalance();
        Assert.Equal("This count is posted already.", (await host.SendAsync(new PostStockCountCommand(count.Id))).Error);

        // 6 more gadgets at 12 lift the average to 10, so the surplus leaves at 10, not the 8 it came in at.
        Ok(await host.SendAsync(new Lornelor.Application.Features.Purchases.CreatePurchaseInvoiceCommand(shop.Supplier,
            [new(shop.Gadget, 6m, 12m)], WarehouseId: shop.Main)));
        // The cancellation is dated a day after the count, and the ledger's reversing widget line
        // carries that later date rather than the count's.
        Ok(await host.SendAsync(new CancelStockCountCommand(count.Id, today.AddDays(1))));
        var ledger = Ok(await host.SendAsync(new GetStockLedgerQuery(ProductId: shop.Widget)));
        Assert.Equal(today.AddDays(1), ledger.Single(l => l.Reference == count.DocumentNumber && l.Quantity > 0).Date);
        Assert.Equal((10m, 11m), (await shop.OnHand(shop.Widget, shop.Main), await shop.OnHand(shop.Gadget, shop.Main)));
        // Widgets come back at 4. The single surplus gadget leaves at the new average of 10 (6 × 8
        // + 6 × 12 = 120 over 12), which leaves 11 gadgets at 10. That gives 40 + 110 = 150.
        Assert.Equal(10m * 4m + 11m * 10m, await shop.Net("1104001"));
        await shop.AssertBooksBalance();
        Assert.Equal(StockCountStatus.Cancelled, Assert.Single(Ok(await host.SendAsync(new GetStockCountsQuery()))).Status);

        // A count dated in a month closed since is not posted into it.
        var late = Ok(await host.SendAsync(new StartStockCountCommand(shop.Main, DateTime.Today.AddMonths(-1))));
        // Only the widget gets a counted quantity here. The save happens before the month is
        // closed, so only the post is refused.
        Ok(await host.SendAsync(new SaveStockCountCommand(late.Id, late.CountDate, null, new Dictionary<Guid, decimal?> { [shop.Widget] = 9m })));
        Ok(await host.SendAsync(new Lornelor.Application.Features.Accounting.SetMonthClosingCommand(late.CountDate, false)));
        Assert.Contains("is closed", (await host.SendAsync(new PostStockCountCommand(late.Id))).Error);
    }
}
