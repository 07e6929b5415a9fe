/*
 * Runs one production order from recipe to cancellation. Along the way it checks stock on hand,
 * stock-ledger dates and the inventory account 1104001 at each stage. Opening stock of 20 widgets
 * at 3 and 10 gadgets at 7 puts 130 into inventory. The cancellation is done after a later
 * purchase of the same product, so the made goods leave at the changed average rather than at
 * their production cost.
 */
using Lornelor.Application.Features.Inventory;
using Lornelor.Application.Features.Manufacturing;
using Lornelor.Application.Features.Products;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class ManufacturingTests
{
    [Fact]
    public async Task Recipe_production_order_issue_complete_and_cancel()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        var table = Ok(await host.SendAsync(new CreateProductCommand("T-1", "Table", HsCode: "9403.6000", KeepUnit: true)));
        Ok(await host.SendAsync(new PostOpeningStockCommand(shop.Main,
            [new OpeningStockLine(shop.Widget, 20m, 3m), new OpeningStockLine(shop.Gadget, 10m, 7m)])));

        // The recipe makes 1 table from 4 widgets and 1 gadget.
        var recipe = Ok(await host.SendAsync(new SaveRecipeCommand(null, "Table", table, 1m,
            [new RecipeComponent(shop.Widget, "W-1", "Widget", "pcs", 4m, 0m), new RecipeComponent(shop.Gadget, "G-1", "Gadget", "pcs", 1m, 0m)],
            10m, 5m, null)));
        Assert.Equal(2, Assert.Single(Ok(await host.SendAsync(new GetRecipesQuery()))).Components.Count);
        // A production quantity of zero is refused before any order is created.
        Assert.Equal("Enter how much to make.", (await host.SendAsync(new CreateProductionOrderCommand(recipe, table, shop.Main, DateTime.Today, 0m))).Error);

        var order = Ok(await host.SendAsync(new CreateProductionOrderCommand(recipe, table, shop.Main, DateTime.Today, 2m)));
        // For 2 tables the order needs 4×2 = 8 widgets and 1×2 = 2 gadgets. Ordering by the bool
        // Code == "G-1" puts the widget (false) first.
        Assert.Equal([8m, 2m], order.Materials.OrderBy(m => m.Code == "G-1").Select(m => m.Required));
        order = Ok(await host.SendAsync(new IssueProductionMaterialsCommand(order.Id, DateTime.Today.AddDays(-2))));
        // After the materials are issued, widgets fall from 20 to 12 and gadgets from 10 to 8.
        Assert.Equal((12m, 8m), (await shop.OnHand(shop.Widget, shop.Main), await shop.OnHand(shop.Gadget, shop.Main)));
        // The materials are issued at their average cost: 8×3 + 2×7 is 24 + 14, which is 38.
        Assert.Equal(38m, order.MaterialsCost);

        var done = Ok(await host.SendAsync(new CompleteProductionCommand(order.Id, DateTime.Today.AddDays(-1), 2m)));
        // Stock moves on the dates the materials were issued and the goods were made.
        Assert.Equal([DateTime.Today.AddDays(-2), DateTime.Today.AddDays(-1)], await shop.Read(db => db.StockLedgerEntries
            .Where(e => e.ReferenceId == order.Id).Select(e => e.TransactionDate).Distinct().OrderBy(d => d).ToListAsync()));
        Assert.Equal(ProductionStatus.Completed, done.Status);
        Assert.Equal(2m, await shop.OnHand(table, shop.Main));
        // The made tables enter stock at the order's unit cost, which becomes the product's
        // average cost.
        Assert.Equal(done.UnitCost, await shop.Read(db => db.ProductStocks.Where(s => s.ProductId == table).Select(s => s.AverageCost).FirstAsync()));
        // Inventory loses the 38 of materials and gains the finished goods at their total cost.
        Assert.Equal(130m - 38m + done.TotalCost, await shop.Net("1104001"));
        await shop.AssertBooksBalance();

        // Two more tables bought at 40 lift the average from 34 to 37; the made ones then leave at 37.
        Ok(await host.SendAsync(new Lornelor.Application.Features.Purchases.CreatePurchaseInvoiceCommand(shop.Supplier,
            [new(table, 2m, 40m)], WarehouseId: shop.Main)));
        // The cancellation is dated today, after both the purchase and the production.
        Ok(await host.SendAsync(new CancelProductionCommand(order.Id, DateTime.Today)));
        // Only the 2 bought tables remain, and the issued materials return in full to 20 and 10.
        Assert.Equal((2m, 20m, 10m), (await shop.OnHand(table, shop.Main), await shop.OnHand(shop.Widget, shop.Main), await shop.OnHand(shop.Gadget, shop.Main)));
        // Before the cancellation, inventory is 130 − 38 + 68 + 80, which is 240. Cancelling
        // returns the materials (+38) and takes the 2 made tables out at 37 each (−74), leaving
        // 204, which is 130 + 2×37.
        Assert.Equal(130m + 2m * 37m, await shop.Net("1104001"));
        await shop.AssertBooksBalance();
        // The cancelled order still appears in the order list.
        Assert.Single(Ok(await host.SendAsync(new GetProductionOrdersQuery())));
    }
}
