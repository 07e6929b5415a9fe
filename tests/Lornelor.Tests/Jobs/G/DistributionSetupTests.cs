/*
 * Checks the distribution setup through a fresh TestHost: sales routes, vehicles, each shop's
 * route, type and credit days, and the options that hold the shop types and a damaged-goods
 * warehouse. The first test builds these up, reads them back through the list queries, and then
 * deletes a route and a vehicle. The second test sends a damaged-goods sales return and reads the
 * stock rows straight from the database context. Each test seeds its own business through GSeed,
 * so the tests share no data.
 */
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Distribution;
using Lornelor.Application.Features.MasterData;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Returns;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class DistributionSetupTests
{
    [Fact]
    public async Task Routes_vehicles_shops_and_options_are_set_up()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        var second = GSeed.Ok(await host.SendAsync(new CreateCustomerCommand("C2", "Bilal Kiryana")));

        // The code is sent as "r-1" but the route list later reads "R-1", and the "R-1" sent next
        // is refused as a duplicate, so codes are upper-cased before they are stored and checked.
        var north = GSeed.Ok(await host.SendAsync(new SaveSalesRouteCommand(null, "r-1", "North", "Model Town", "Mon,Thu", null)));
        var south = GSeed.Ok(await host.SendAsync(new SaveSalesRouteCommand(null, "R-2", "South", null, "Tue", null)));
        Assert.Equal("There is a route R-1 already.", (await host.SendAsync(new SaveSalesRouteCommand(null, "R-1", "Again", null, null, null))).Error);
        // A code of one space counts as no code.
        Assert.Equal("Enter the route's code and name.", (await host.SendAsync(new SaveSalesRouteCommand(null, " ", "x", null, null, null))).Error);

        var van = GSeed.Ok(await host.SendAsync(new SaveVehicleCommand(null, "LEA-1234", "Suzuki van", "Akram", "0300-5555555", s.Warehouse, null)));
        // The phone may be empty and the warehouse null; only the registration has to be new, as
        // the next step shows with its other fields empty.
        Assert.True((await host.SendAsync(new SaveVehicleCommand(null, "LEB-99", "Bike", "Nadeem", "", null, null))).IsSuccess);
        Assert.Equal("There is a vehicle LEA-1234 already.", (await host.SendAsync(new SaveVehicleCommand(null, "LEA-1234", "", "", "", null, null))).Error);

        // 400 is outside the 0 to 365 range, so the whole batch is refused.
        Assert.Equal("Credit days are 0 to 365.",
            (await host.SendAsync(new SaveShopDistributionCommand([new ShopDistributionInput(s.Customer, north, "Retail", 400)]))).Error);
        // The padded shop type is trimmed, since the shop list later reads plain "Retail".
        var changed = await host.SendAsync(new SaveShopDistributionCommand([
            new ShopDistributionInput(s.Customer, north, " Retail ", 15),
            new ShopDistributionInput(second, north, "Wholesale", 7)]));
        // Value counts the shops whose settings changed: 2 here, and 0 for the identical resend
        // that follows.
        Assert.Equal(2, changed.Value);
        // The same again changes nothing.
        Assert.Equal(0, (await host.SendAsync(new SaveShopDistributionCommand([new ShopDistributionInput(s.Customer, north, "Retail", 15)]))).Value);

        var shops = (await host.SendAsync(new GetDistributionShopsQuery(north))).Value;
        Assert.Equal(new[] { ("Ali Stores", "Retail", 15), ("Bilal Kiryana", "Wholesale", 7) },
            shops.OrderBy(x => x.Name).Select(x => (x.Name, x.ShopType, x.CreditDays)));
        var routes = (await host.SendAsync(new GetSalesRoutesQuery())).Value;
        // Shops per route: R-1 holds both customers, R-2 none.
        Assert.Equal(new[] { ("R-1", 2), ("R-2", 0) }, routes.OrderBy(r => r.Code).Select(r => (r.Code, r.Shops)));

        var vehicles = (await host.SendAsync(new GetVehiclesQuery())).Value;
        Assert.Equal(2, vehicles.Count);
        // The label joins the registration and the description with a middle dot.
        Assert.Equal("LEA-1234 · Suzuki van", vehicles.Single(v => v.Id == van).Label);

        Assert.True((await host.SendAsync(new SaveDistributionOptionsCommand(["Retail", "Wholesale"], s.Warehouse))).IsSuccess);
        var options = (await host.SendAsync(new GetDistributionOptionsQuery())).Value;
        Assert.Equal(["Retail", "Wholesale"], options.ShopTypes!);
        Assert.Equal(s.Warehouse, options.DamagedWarehouseId);

        // Removing a route releases its shops; removing twice is refused.
        Assert.True((await host.SendAsync(new DeleteDistributionItemCommand(north, IsVehicle: false))).IsSuccess);
        // A second delete of the same id finds nothing.
        Assert.Equal("Not found.", (await host.SendAsync(new DeleteDistributionItemCommand(north, IsVehicle: false))).Error);
        // With its route gone, both customers count as off-route shops.
        Assert.Equal(2, (await host.SendAsync(new GetDistributionShopsQuery(OffRouteOnly: true))).Value.Count);
        Assert.True((await host.SendAsync(new DeleteDistributionItemCommand(van, IsVehicle: true))).IsSuccess);
        Assert.Single((await host.SendAsync(new GetVehiclesQuery())).Value);
        Assert.Single((await host.SendAsync(new GetSalesRoutesQuery())).Value);
    }

    [Fact]
    public async Task Damaged_goods_returned_land_in_the_damaged_warehouse_of_the_options()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        var damaged = GSeed.Ok(await host.SendAsync(new CreateWarehouseCommand("Damaged Store", "WH-DMG")));
        // An empty shop-type list still saves; only the damaged warehouse is set.
        Assert.True((await host.SendAsync(new SaveDistributionOptionsCommand([], damaged))).IsSuccess);
        // The sale takes 10 of the 100 opening pens, leaving 90 in the main warehouse.
        var sale = await s.SellAsync(host, DateTime.Today);

        // DamagedGoods sends the 3 returned pens to the options' warehouse, so the main warehouse
        // stays at 90 and the damaged one holds 3.
        GSeed.Ok(await host.SendAsync(new CreateSalesReturnCommand(sale.Id, [new(s.Pen, 3)], DamagedGoods: true)));
        var stock = await host.WithScopeAsync(sp => sp.GetRequiredService<IApplicationDbContext>().ProductStocks
            .Where(x => x.ProductId == s.Pen).Select(x => new { x.WarehouseId, x.Quantity }).ToListAsync());
        Assert.Equal((90m, 3m), (stock.Single(x => x.WarehouseId == s.Warehouse).Quantity, stock.Single(x => x.WarehouseId == damaged).Quantity));
    }
}
