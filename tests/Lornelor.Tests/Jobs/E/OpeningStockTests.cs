using Lornelor.Application.Features.Inventory;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class OpeningStockTests
{
    [Fact]
    public async Task Opening_stock_posts_lists_edits_and_deletes()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);

        Ok(await host.SendAsync(new PostOpeningStockCommand(shop.Main,
            [new OpeningStockLine(shop.Widget, 10m, 2.5m), new OpeningStockLine(shop.Gadget, 4m, 5m), new OpeningStockLine(shop.Gadget, 0m, 9m)])));
        Assert.Equal(45m, await shop.Net("1104001"));
        Assert.Equal(-45m, await shop.Net("3101005"));

        var rows = Ok(await host.SendAsync(new GetOpeningStockQuery(shop.Main)));
        Assert.Equal(2, rows.Count);
        var widget = rows.Single(r => r.ProductId == shop.Widget);
        Assert.Equal((25m, "3101005"), (widget.Value, widget.CreditAccountCode));

        Ok(await host.SendAsync(new EditOpeningStockCommand(widget.Id, widget.Date, 12m, 3m)));
        Assert.Equal(12m, await shop.OnHand(shop.Widget, shop.Main));
        Assert.Equal(56m, await shop.Net("1104001"));
        Assert.Equal(3m, await shop.Read(db => db.ProductStocks.Where(s => s.ProductId == shop.Widget && s.WarehouseId == shop.Main).Select(s => s.AverageCost).FirstAsync()));

        var gadget = rows.Single(r => r.ProductId == shop.Gadget);
        Ok(await host.SendAsync(new DeleteOpeningStockCommand(gadget.Id)));
        Assert.Equal(0m, await shop.OnHand(shop.Gadget, shop.Main));
        Assert.Equal(36m, await shop.Net("1104001"));
        await shop.AssertBooksBalance();
        Assert.Single(Ok(await host.SendAsync(new GetOpeningStockQuery(shop.Main))));

        Assert.True((await host.SendAsync(new DeleteOpeningStockCommand(gadget.Id))).IsFailure);
        var toStock = await host.SendAsync(new PostOpeningStockCommand(shop.Main, [new OpeningStockLine(shop.Widget, 1m, 1m)], CreditAccountCode: "1104001"));
        Assert.StartsWith("Opening stock already goes into Inventory.", toStock.Error);
    }
}
