/*
 * Exercises stock movements between the main warehouse and the branch. One path is a direct
 * transfer that posts in a single step. The other is a transfer order, which goes through approval
 * and issue into transit, then receipt in parts or cancellation. A shared helper puts two orders
 * in transit at different costs. Two tests then check that goods leaving transit carry the cost
 * they went in at, not transit's average, whether they go back to the source or on to the branch.
 * Each path is checked against on-hand quantities. The later tests also compare the net of account
 * 1104001 with the inventory valuation report.
 */
using Lornelor.Application.Features.Inventory;
using Lornelor.Domain.Entities;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class StockTransfersTests
{
    [Fact]
    public async Task Direct_transfer_moves_stock_at_source_cost()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        Ok(await host.SendAsync(new PostOpeningStockCommand(shop.Main,
            [new OpeningStockLine(shop.Widget, 10m, 3m), new OpeningStockLine(shop.Gadget, 6m, 7m)])));

        var no = Ok(await host.SendAsync(new PostStockTransferCommand(shop.Main, shop.Branch,
            [new TransferLine(shop.Widget, 4m), new TransferLine(shop.Gadget, 6m)], "To branch")));
        // The direct transfer returns only its document number.
        Assert.StartsWith("TRF-", no);
        Assert.Equal((6m, 4m), (await shop.OnHand(shop.Widget, shop.Main), await shop.OnHand(shop.Widget, shop.Branch)));
        Assert.Equal((0m, 6m), (await shop.OnHand(shop.Gadget, shop.Main), await shop.OnHand(shop.Gadget, shop.Branch)));
        var branch = Ok(await host.SendAsync(new GetCurrentStockQuery(shop.Branch)));
        // The branch takes on the source's costs, 3 for widgets and 7 for gadgets, instead of a
        // new price.
        Assert.Equal([3m, 7m], branch.Select(r => r.AverageCost).Order());

        var same = await host.SendAsync(new PostStockTransferCommand(shop.Main, shop.Main, [new TransferLine(shop.Widget, 1m)]));
        Assert.Equal("Source and destination warehouses must differ.", same.Error);
    }

    [Fact]
    public async Task Transfer_order_is_approved_issued_received_or_cancelled()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        Ok(await host.SendAsync(new PostOpeningStockCommand(shop.Main,
            [new OpeningStockLine(shop.Widget, 10m, 3m), new OpeningStockLine(shop.Gadget, 6m, 7m)])));
        // This query lists each product's stock at both ends, and the branch starts with none.
        var rows = Ok(await host.SendAsync(new GetTransferStockQuery(shop.Main, shop.Branch)));
        Assert.Contains(rows, r => r.ProductId == shop.Widget && r.FromStock == 10m && r.ToStock == 0m);

        // Passing null as the id saves a new order.
        var order = Ok(await host.SendAsync(new SaveTransferOrderCommand(null, shop.Main, shop.Branch, null,
            [new TransferOrderLineInput(shop.Widget, 4m), new TransferOrderLineInput(shop.Gadget, 3m)], "Restock")));
        Assert.EndsWith("needs approving before it is sent.", (await host.SendAsync(new IssueTransferOrderCommand(order.Id))).Error);
        Ok(await host.SendAsync(new ApproveTransferOrderCommand(order.Id)));
        // In transit are 4 + 3 = 7 units, worth 4 × 3 + 3 × 7 = 12 + 21 = 33.
        var sent = Ok(await host.SendAsync(new IssueTransferOrderCommand(order.Id)));
        Assert.Equal((TransferOrderStatus.InTransit, 7m, 33m), (sent.Status, sent.TotalInTransit, sent.InTransitValue));
        // Issuing takes the stock out of the source, but the branch holds none of it until
        // receipt.
        Assert.Equal((6m, 0m), (await shop.OnHand(shop.Widget, shop.Main), await shop.OnHand(shop.Widget, shop.Branch)));

        // The widgets arrive in two equal parts on the same day.
        var widgetLine = sent.Lines.Single(l => l.ProductId == shop.Widget).Id;
        Ok(await host.SendAsync(new ReceiveTransferOrderCommand(order.Id, null, [new TransferOrderQuantity(widgetLine, 2m)])));
        var got = Ok(await host.SendAsync(new ReceiveTransferOrderCommand(order.Id, null, [new TransferOrderQuantity(widgetLine, 2m)])));
        // Only the widget line is named in either receipt. Even so, after the second receipt the
        // order counts as fully received and the branch holds the gadgets too.
        Assert.Equal(TransferOrderStatus.Received, got.Status);
        Assert.Equal((4m, 3m), (await shop.OnHand(shop.Widget, shop.Branch), await shop.OnHand(shop.Gadget, shop.Branch)));
        // Once received, an order can no longer be cancelled.
        Assert.True((await host.SendAsync(new CancelTransferOrderCommand(order.Id))).IsFailure);

        var second = Ok(await host.SendAsync(new SaveTransferOrderCommand(null, shop.Main, shop.Branch, null,
            [new TransferOrderLineInput(shop.Widget, 2m)])));
        Ok(await host.SendAsync(new ApproveTransferOrderCommand(second.Id)));
        Ok(await host.SendAsync(new IssueTransferOrderCommand(second.Id)));
        Assert.Equal(4m, await shop.OnHand(shop.Widget, shop.Main));
        // Cancelling an issued order puts its 2 widgets back at the source, so 4 becomes 6.
        Assert.Equal(TransferOrderStatus.Cancelled, Ok(await host.SendAsync(new CancelTransferOrderCommand(second.Id, "Not needed"))).Status);
        Assert.Equal(6m, await shop.OnHand(shop.Widget, shop.Main));
        // Both orders stay in the list, the received one and the cancelled one.
        Assert.Equal(2, Ok(await host.SendAsync(new GetTransferOrdersQuery())).Count);
        await shop.AssertBooksBalance();
    }

    // Transit holds 4 at 11: 2 sent at 10, then 2 bought at 14 lift the average to 12 and the next 2 go at 12.
    static async Task<TransferOrderDto> TwoOrdersInTransitAsync(TestHost host, Shop shop)
    {
        Ok(await host.SendAsync(new PostOpeningStockCommand(shop.Main, [new OpeningStockLine(shop.Widget, 4m, 10m)])));
        async Task<TransferOrderDto> Send()
        {
            var order = Ok(await host.SendAsync(new SaveTransferOrderCommand(null, shop.Main, shop.Branch, null, [new TransferOrderLineInput(shop.Widget, 2m)])));
            Ok(await host.SendAsync(new ApproveTransferOrderCommand(order.Id)));
            return Ok(await host.SendAsync(new IssueTransferOrderCommand(order.Id)));
        }
        // The first order leaves before the purchase and the second after it, which is what gives
        // them different costs.
        var first = await Send();
        Ok(await host.SendAsync(new Lornelor.Application.Features.Purchases.CreatePurchaseInvoiceCommand(shop.Supplier,
            [new(shop.Widget, 2m, 14m)], WarehouseId: shop.Main)));
        await Send();
        // Only the first order is returned, so the tests act on it while the second stays in
        // transit.
        return first;
    }

    [Fact]
    public async Task Cancelled_transfer_comes_back_at_the_cost_it_left_transit_at()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        var first = await TwoOrdersInTransitAsync(host, shop);
        Ok(await host.SendAsync(new CancelTransferOrderCommand(first.Id)));
        var value = Ok(await host.SendAsync(new Lornelor.Application.Features.Reporting.GetInventoryValuationQuery())).Sum(r => r.Value);
        // Everything brought in was 4 at 10 plus 2 at 14 = 68, and nothing has left the business.
        // So both the account net and the report total must stay at 68, with the first order's 2
        // units returning at 10 rather than transit's 11.
        Assert.Equal((68m, 68m), (await shop.Net("1104001"), value));
    }

    [Fact]
    public async Task Received_transfer_arrives_at_the_cost_it_left_transit_at()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        // One of the first order arrives, one goes back.
        var first = await TwoOrdersInTransitAsync(host, shop);
        Ok(await host.SendAsync(new ReceiveTransferOrderCommand(first.Id, null,
            [new TransferOrderQuantity(first.Lines[0].Id, 1m) { Short = 1m, SendShortBack = true }])));
        var value = Ok(await host.SendAsync(new Lornelor.Application.Features.Reporting.GetInventoryValuationQuery())).Sum(r => r.Value);
        // The total is the same 68 as in the cancel case.
        Assert.Equal((68m, 68m), (await shop.Net("1104001"), value));
    }
}
