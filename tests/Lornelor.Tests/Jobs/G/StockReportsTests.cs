/*
 * Builds stock across a main warehouse, a branch and an in-transit transfer, then checks the stock
 * reports against hand-traced figures: valuation, movement, reorder list, slow-moving stock, stock
 * by brand, the transfer register and transfers in transit. Stock moves through product creation
 * with opening quantity, a purchase bill, a sale and two transfer orders, each approved then
 * issued, with only one received. Two further tests check that back-dated documents fall in their
 * own month and that stock posted as opening stock appears under the movement report's opening
 * column.
 */
using Lornelor.Application.Features.Inventory;
using Lornelor.Application.Features.MasterData;
using Lornelor.Application.Features.Products;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Reporting;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class StockReportsTests
{
    [Fact]
    public async Task Stock_reports_follow_sales_bills_and_transfers()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        var today = DateTime.Today;
        var branch = GSeed.Ok(await host.SendAsync(new CreateWarehouseCommand("Branch", "BR")));
        var parker = GSeed.Ok(await host.SendAsync(new CreateBrandCommand("Parker")));
        // 8 nibs opened at 2, 2 more bought at 2: 10 on hand, at its reorder level.
        var nib = GSeed.Ok(await host.SendAsync(new CreateProductCommand("NIB", "Pen Nib", BrandId: parker, CostPrice: 1.5m, SalePrice: 4m,
            ReorderLevel: 10m, MinStock: 25m, HsCode: "9608.9100", OpeningWarehouseId: s.Warehouse, OpeningQuantity: 8m, OpeningUnitCost: 2m)));
        GSeed.Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(s.Supplier, [new DocumentLineInput(nib, 2, 2m)], WarehouseId: s.Warehouse)));
        await s.SellAsync(host, today);                                         // 10 pens, 2 ink out
        // 20 pens and 5 ink sent and received at the branch; 5 more pens sent and still on the road.
        var received = GSeed.Ok(await host.SendAsync(new SaveTransferOrderCommand(null, s.Warehouse, branch, null,
            [new TransferOrderLineInput(s.Pen, 20m), new TransferOrderLineInput(s.Ink, 5m)])));
        var onRoad = GSeed.Ok(await host.SendAsync(new SaveTransferOrderCommand(null, s.Warehouse, branch, null, [new TransferOrderLineInput(s.Pen, 5m)])));
        // Each order must be approved before it is issued; issuing moves the stock out of the main
        // warehouse.
        foreach (var order in new[] { received.Id, onRoad.Id })
        {
            GSeed.Ok(await host.SendAsync(new ApproveTransferOrderCommand(order)));
            GSeed.Ok(await host.SendAsync(new IssueTransferOrderCommand(order)));
        }
        // Only the first order is received, leaving the 5-pen order in transit.
        GSeed.Ok(await host.SendAsync(new ReceiveTransferOrderCommand(received.Id)));

        // The 5 pens on the road are held in the transit warehouse, so the company still values them.
        var valuation = GSeed.Ok(await host.SendAsync(new GetInventoryValuationQuery()));
        // Quantities are 90 pens (100 − 10 sold), 38 ink (40 − 2) and 10 nibs; values use pen cost
        // 6, ink cost 30 and nibs at 20 in total.
        Assert.Equal((90m + 38m + 10m, 90 * 6m + 38 * 30m + 20m), (valuation.Sum(r => r.Quantity), valuation.Sum(r => r.Value)));
        // Ordered by product code then reversed, the branch rows read pen (20 × 6 = 120) then ink
        // (5 × 30 = 150).
        Assert.Equal(new[] { (20m, 120m), (5m, 150m) }, GSeed.Ok(await host.SendAsync(new GetInventoryValuationQuery(branch)))
            .OrderBy(r => r.ProductCode).Select(r => (r.Quantity, r.Value)).Reverse());
        // The nib's average cost is 2, taken from the opening and purchase lines, not the 1.5 cost
        // price on the product.
        Assert.Equal((10m, 2m, 20m), GSeed.Ok(await host.SendAsync(new GetInventoryValuationQuery(BrandId: parker))).Select(r => (r.Quantity, r.AverageCost, r.Value)).Single());

        // Stock entered with a new item is posted as a receipt (not an opening-balance line), so with no start date it counts in In.
        var movement = GSeed.Ok(await host.SendAsync(new GetStockMovementQuery(WarehouseId: s.Warehouse)));
        var pen = movement.Single(r => r.ProductCode == "PEN");
        // In the main warehouse pens close at 100 − 10 − 25 = 65, worth 65 × 6 = 390; the 25 out
        // covers both transfer orders.
        Assert.Equal((0m, 100m, 10m, 0m, 25m, 65m, 390m), (pen.Opening, pen.In, pen.Out, pen.TransferIn, pen.TransferOut, pen.Closing, pen.ClosingValue));
        var nibRow = movement.Single(r => r.ProductCode == "NIB");
        // The nib's 8 opening plus 2 bought both count as In.
        Assert.Equal(("Parker", 10m, 10m), (nibRow.Brand, nibRow.In, nibRow.Closing));
        // The branch shows only the 20 pens actually received as transferred in, not the 5 still
        // in transit.
        Assert.Equal(20m, GSeed.Ok(await host.SendAsync(new GetStockMovementQuery(WarehouseId: branch))).Single(r => r.ProductCode == "PEN").TransferIn);
        // Distinct collapses the rows of the brand filter to product codes, so only the nib is
        // left.
        Assert.Equal(new[] { "NIB" }, GSeed.Ok(await host.SendAsync(new GetStockMovementQuery(BrandId: parker))).Select(r => r.ProductCode).Distinct());

        var reorder = Assert.Single(GSeed.Ok(await host.SendAsync(new GetReorderListQuery())));
        // Only the nib qualifies; its supplier and last cost of 2 come from the bill, and the
        // order value is 15 × 2 = 30.
        Assert.Equal(("NIB", 10m, 15m, "Karachi Mills", 2m, 30m), (reorder.ProductCode, reorder.InStock, reorder.OrderQuantity, reorder.SupplierName, reorder.LastCost, reorder.OrderValue));

        // Pens and ink sold today are moving; the nib never sold. Seen from yesterday, nothing sold yet.
        var slow = Assert.Single(GSeed.Ok(await host.SendAsync(new GetSlowMovingStockQuery(30))));
        // Within 30 days only the nib has no sale, so its last-sold date is null and it holds 10
        // units worth 20.
        Assert.Equal(("NIB", 10m, 20m, (DateTime?)null), (slow.ProductCode, slow.Quantity, slow.Value, slow.LastSold));
        // Measured from yesterday, today's sales do not count yet, so all three products are
        // slow-moving.
        Assert.Equal(new[] { "INK", "PEN", "NIB" },
            GSeed.Ok(await host.SendAsync(new GetSlowMovingStockQuery(30, today.AddDays(-1)))).Select(r => r.ProductCode));

        var brands = GSeed.Ok(await host.SendAsync(new GetStockByBrandQuery()));
        // The unbranded row counts 2 items and 90 + 38 = 128 units, including the 5 pens in
        // transit.
        Assert.Equal(new[] { ("(No brand)", 2, 128m), ("Parker", 1, 10m) }, brands.Select(b => (b.Brand, b.Items, b.Quantity)));

        var register = GSeed.Ok(await host.SendAsync(new GetTransferRegisterQuery(today, today, branch)));
        // Rows are the received pen and ink lines, then the 5-pen order still counted as in
        // transit.
        Assert.Equal(new[] { (20m, 20m, 0m), (5m, 5m, 0m), (5m, 0m, 5m) }, register.Select(r => (r.Sent, r.Received, r.InTransit)));
        // A date range after today finds no transfers.
        Assert.Empty(GSeed.Ok(await host.SendAsync(new GetTransferRegisterQuery(today.AddDays(1), today.AddDays(7)))));

        var transit = Assert.Single(GSeed.Ok(await host.SendAsync(new GetTransfersInTransitQuery())));
        // The 5 pens in transit are valued at 5 × 6 = 30; issued today they are 0 days old and not
        // overdue.
        Assert.Equal((onRoad.OrderNumber, "PEN", 5m, 30m, 0, "0–7 days", false), (transit.OrderNumber, transit.ProductCode, transit.Quantity, transit.Value, transit.Days, transit.Age, transit.Overdue));
    }

    [Fact]
    public async Task Back_dated_sale_and_bill_leave_stock_in_their_own_month()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        // Today.AddDays(1 − Day) is the first of this month, so one day earlier is the last day of
        // the previous month.
        var lastMonth = DateTime.Today.AddDays(1 - DateTime.Today.Day).AddDays(-1);
        await s.SellAsync(host, lastMonth);
        GSeed.Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(s.Supplier, [new DocumentLineInput(s.Pen, 25, 6m)],
            WarehouseId: s.Warehouse, Date: lastMonth)));
        // The range runs from the first to the last day of that month, so the seeded stock dated
        // later stays outside it and In is just the 25 billed.
        var pen = GSeed.Ok(await host.SendAsync(new GetStockMovementQuery(lastMonth.AddDays(1 - lastMonth.Day), lastMonth))).Single(r => r.ProductCode == "PEN");
        Assert.Equal((10m, 25m), (pen.Out, pen.In));
    }

    [Fact]
    public async Task Opening_stock_counts_in_the_movement_reports_opening_column()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        var nib = GSeed.Ok(await host.SendAsync(new CreateProductCommand("NIB", "Pen Nib", CostPrice: 2m, HsCode: "9608.9100")));
        // Stock posted through this command is an opening-balance line, unlike the opening
        // quantity given when creating a product in the first test.
        Assert.True((await host.SendAsync(new PostOpeningStockCommand(s.Warehouse, [new OpeningStockLine(nib, 8m, 2m)]))).IsSuccess);
        var row = GSeed.Ok(await host.SendAsync(new GetStockMovementQuery(WarehouseId: s.Warehouse))).Single(r => r.ProductCode == "NIB");
        // The 8 nibs show as Opening, with nothing under In, and close at 8.
        Assert.Equal((8m, 0m, 8m), (row.Opening, row.In, row.Closing));
    }
}
