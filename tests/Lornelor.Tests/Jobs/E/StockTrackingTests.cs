/*
 * Checks batch and serial tracking, the order in which stock is issued, and the stock valuation
 * methods, all through the command pipeline. Tracking flags are set per product first. Purchases
 * then record batch numbers with expiry dates, or comma-separated serials, and stock-out
 * adjustments draw from batches in order of earliest expiry. Each serial is registered once and
 * must match the line quantity, and breaking either rule throws BusinessRuleViolationException
 * instead of returning an Error result. The last test switches from weighted average to FIFO
 * partway through and traces which costs each issue carries.
 */
using Lornelor.Application.Features.Inventory;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Returns;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class StockTrackingTests
{
    [Fact]
    public async Task Batches_issue_by_expiry_and_serials_are_registered_once()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        Ok(await host.SendAsync(new SetProductTrackingCommand(shop.Widget, Batches: true, Serials: false)));
        Ok(await host.SendAsync(new SetProductTrackingCommand(shop.Gadget, Batches: false, Serials: true)));
        Assert.Equal("Product not found.", (await host.SendAsync(new SetProductTrackingCommand(Guid.NewGuid(), true, false))).Error);

        var today = DateTime.Today;
        Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier,
        [
            new DocumentLineInput(shop.Widget, 6m, 10m, BatchNo: "B1", ExpiryDate: today.AddDays(30)),
            new DocumentLineInput(shop.Widget, 4m, 10m, BatchNo: "B2", ExpiryDate: today.AddDays(10)),
            new DocumentLineInput(shop.Gadget, 2m, 20m, Serials: "SN-1, SN-2"),
        ], Date: today.AddDays(-2))));
        var batches = Ok(await host.SendAsync(new GetBatchesQuery()));
        // Batches come back ordered by expiry: B2, with 10 days left, comes before B1, with 30.
        // DaysLeft is nullable, which is why the tuple uses ?? 0.
        Assert.Equal([("B2", 4m, 10), ("B1", 6m, 30)], batches.Select(b => (b.BatchNo, b.Quantity, b.DaysLeft ?? 0)));
        // Only B2's 10 days fall inside a 15-day window.
        Assert.Equal("B2", Assert.Single(Ok(await host.SendAsync(new GetBatchesQuery(ExpiringWithinDays: 15)))).BatchNo);

        // Five out: the batch that expires first empties, then one from the next.
        Ok(await host.SendAsync(new PostStockAdjustmentCommand(shop.Main, [new AdjustmentLine(shop.Widget, -5m)])));
        // B2's 4 units go first, and B2 drops off the list once empty. B1 supplies the remaining
        // 1, leaving 5.
        var left = Assert.Single(Ok(await host.SendAsync(new GetBatchesQuery())));
        Assert.Equal(("B1", 5m), (left.BatchNo, left.Quantity));
        var moves = Ok(await host.SendAsync(new GetBatchMovementsQuery(left.BatchId)));
        Assert.Equal([6m, -1m], moves.Select(m => m.Quantity));
        // The first movement keeps the bill's date, two days back, not the day the adjustment was
        // posted.
        Assert.Equal(today.AddDays(-2), moves[0].Date);

        var serials = Ok(await host.SendAsync(new GetSerialNumbersQuery(InStockOnly: true)));
        Assert.Equal(["SN-1", "SN-2"], serials.Select(s => s.Serial).Order());
        Assert.All(serials, s => Assert.Equal((SerialStatus.InStock, "Main Store", today.AddDays(-2)), (s.Status, s.Warehouse, s.InDate)));
        // SN-2 is already in stock, so billing it a second time throws instead of returning an
        // error result.
        await Assert.ThrowsAsync<BusinessRuleViolationException>(() => host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier,
            [new DocumentLineInput(shop.Gadget, 1m, 20m, Serials: "SN-2")])));
        // Two units with only one serial are refused, because the number of serials has to match
        // the quantity.
        await Assert.ThrowsAsync<BusinessRuleViolationException>(() => host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier,
            [new DocumentLineInput(shop.Gadget, 2m, 20m, Serials: "SN-3")])));
        // The text search returns both gadget serials.
        Assert.Equal(2, Ok(await host.SendAsync(new GetSerialNumbersQuery("gadget"))).Count);
    }

    [Fact]
    public async Task A_return_takes_the_rest_from_the_batch_its_bill_filled_not_from_no_batch()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        Ok(await host.SendAsync(new SetProductTrackingCommand(shop.Widget, Batches: true, Serials: false)));
        var bill = Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier,
            [new DocumentLineInput(shop.Widget, 3m, 10m, BatchNo: "B1"), new DocumentLineInput(shop.Widget, 3m, 10m, BatchNo: "B2", ExpiryDate: DateTime.Today.AddDays(10))])));
        Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier, [new DocumentLineInput(shop.Widget, 4m, 10m, BatchNo: "B1")])));
        // This -3 empties B2, the only batch with an expiry date, so B1 keeps its 3 + 4 = 7.
        Ok(await host.SendAsync(new PostStockAdjustmentCommand(shop.Main, [new AdjustmentLine(shop.Widget, -3m)])));

        // B2 is empty: 5 back to the supplier take the bill's 3 of B1, then 2 more of B1's 7.
        Ok(await host.SendAsync(new CreatePurchaseReturnCommand(bill.Id, [new ReturnLineInput(shop.Widget, 5m)])));
        // 10 units bought, 3 adjusted out and 5 returned leave 2, all of them in B1.
        Assert.Equal([("B1", 2m)], Ok(await host.SendAsync(new GetBatchesQuery())).Select(b => (b.BatchNo, b.Quantity)));
    }

    [Fact]
    public async Task Cancelling_a_bill_takes_its_serials_out_so_they_can_be_billed_again()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        Ok(await host.SendAsync(new SetProductTrackingCommand(shop.Gadget, Batches: false, Serials: true)));
        var bill = Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier, [new DocumentLineInput(shop.Gadget, 2m, 20m, Serials: "SN-1, SN-2")])));
        // Cancelling the bill takes its serials out of stock, so the same numbers pass the
        // once-only check on the next bill.
        Ok(await host.SendAsync(new CancelPurchaseInvoiceCommand(bill.Id)));
        Assert.Empty(Ok(await host.SendAsync(new GetSerialNumbersQuery(InStockOnly: true))));
        Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier, [new DocumentLineInput(shop.Gadget, 2m, 20m, Serials: "SN-1, SN-2")])));
        Assert.Equal(2, Ok(await host.SendAsync(new GetSerialNumbersQuery(InStockOnly: true))).Count);
    }

    [Fact]
    public async Task Fifo_issues_the_oldest_cost_first_weighted_average_the_mean()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        // Receipts of 5 at 10 and 5 at 20 give an average cost of 15.
        Ok(await host.SendAsync(new PostStockAdjustmentCommand(shop.Main, [new AdjustmentLine(shop.Widget, 5m, 10m)])));
        Ok(await host.SendAsync(new PostStockAdjustmentCommand(shop.Main, [new AdjustmentLine(shop.Widget, 5m, 20m)])));
        var valuation = Ok(await host.SendAsync(new GetStockValuationQuery()));
        // Weighted average is the method before any change, and HasStock reflects the 10 units
        // held.
        Assert.Equal((ValuationMethod.WeightedAverage, true), (valuation.Method, valuation.HasStock));

        // Weighted average: 2 out at the mean of 15.
        Ok(await host.SendAsync(new PostStockAdjustmentCommand(shop.Main, [new AdjustmentLine(shop.Widget, -2m)])));
        // 2 units at 15 = 30.
        Assert.Equal(30m, await shop.Net("5101005"));

        Ok(await host.SendAsync(new SetStockValuationCommand(ValuationMethod.Fifo)));
        // The chosen method is read back through the same query that reported the default.
        Assert.Equal(ValuationMethod.Fifo, Ok(await host.SendAsync(new GetStockValuationQuery())).Method);
        Ok(await host.SendAsync(new PostStockAdjustmentCommand(shop.Main, [new AdjustmentLine(shop.Widget, 20m, 40m)])));
        // 8 held at 15 after the rebuild, then 20 at 40: 10 out take the 8 at 15 and 2 at 40.
        Ok(await host.SendAsync(new PostStockAdjustmentCommand(shop.Main, [new AdjustmentLine(shop.Widget, -10m)])));
        // This is the earlier 30 from the weighted-average issue, plus 8 × 15 = 120, plus 2 × 40 =
        // 80, for 230 in total.
        Assert.Equal(30m + 8m * 15m + 2m * 40m, await shop.Net("5101005"));
        // 10 − 2 + 20 − 10 = 18.
        Assert.Equal(18m, await shop.OnHand(shop.Widget, shop.Main));
        await shop.AssertBooksBalance();

        // An enum value outside the two defined methods is turned away with an error result, not
        // an exception.
        Assert.Equal("Choose weighted average or FIFO.", (await host.SendAsync(new SetStockValuationCommand((ValuationMethod)7))).Error);
    }
}
