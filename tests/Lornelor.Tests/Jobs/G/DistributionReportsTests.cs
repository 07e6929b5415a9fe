/*
 * Checks the distribution reports against data entered through requests. The setup has a route run
 * by a salesman and holding two shops, of which only the seed customer buys. The pen is tied to
 * the seed supplier, and the ink is tracked by batch and bought into batch B-7, which expires in
 * 20 days. One sale draws from that stock. The test then reads productivity by route, inactive
 * shops, near-expiry batches, secondary sales for the supplier and vehicle costs. The vehicle
 * costs come from one closed load sheet and one cancelled sheet.
 */
using Lornelor.Application.Features.Distribution;
using Lornelor.Application.Features.Inventory;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Payroll;
using Lornelor.Application.Features.Products;
using Lornelor.Application.Features.Purchases;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class DistributionReportsTests
{
    [Fact]
    public async Task Distribution_reports_read_the_routes_sales_batches_and_loads_entered()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        var today = DateTime.Today;
        var idle = GSeed.Ok(await host.SendAsync(new CreateCustomerCommand("C2", "Idle Kiryana")));
        var salesman = GSeed.Ok(await host.SendAsync(new CreateEmployeeCommand("E1", "Nadeem", "Salesman", 30000m)));
        var route = GSeed.Ok(await host.SendAsync(new SaveSalesRouteCommand(null, "R1", "North", null, null, salesman)));
        // Both shops go on the route, but only the seed customer gets a shop type, Retail.
        await host.SendAsync(new SaveShopDistributionCommand([new ShopDistributionInput(s.Customer, route, "Retail", null), new ShopDistributionInput(idle, route, null, null)]));
        // The pen is tied to the seed supplier here. The secondary sales query, filtered by that
        // supplier, then returns only the pen line.
        await host.SendAsync(new SetItemExtrasCommand(s.Pen, null, null, s.Supplier, null, null));
        var tracking = await host.SendAsync(new SetProductTrackingCommand(s.Ink, Batches: true, Serials: false));
        Assert.True(tracking.IsSuccess, tracking.Error);
        // Ten ink bottles are bought into batch B-7, which expires in 20 days.
        GSeed.Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(s.Supplier,
            [new DocumentLineInput(s.Ink, 10, 30m, BatchNo: "B-7", ExpiryDate: today.AddDays(20))], Date: today, WarehouseId: s.Warehouse)));
        var sale = await s.SellAsync(host, today);

        var productivity = (await host.SendAsync(new GetProductivityQuery(today, today))).Value;
        var north = productivity.Single(r => r.IsRoute);
        // The route has two shops, only the seed customer bought, and its one invoice came to 200.
        Assert.Equal(("R1 · North", 2, 1, 1, 200m), (north.Name, north.Shops, north.BuyingShops, north.Invoices, north.Sales));

        var inactive = (await host.SendAsync(new GetInactiveShopsQuery(30, route))).Value.Single();
        // The idle shop never bought, so it has no last-bought date.
        Assert.Equal(("Idle Kiryana", (DateTime?)null), (inactive.Name, inactive.LastBought));

        var expiring = (await host.SendAsync(new GetNearExpiryQuery(30))).Value.Single();
        // The sale drew its 2 bottles from the batch, leaving 8.
        Assert.Equal(("INK", "B-7", 8m, 20), (expiring.Code, expiring.BatchNo, expiring.Quantity, expiring.DaysLeft));
        // A 10-day window is shorter than the batch's 20 days left, so nothing is listed.
        Assert.Empty((await host.SendAsync(new GetNearExpiryQuery(10))).Value);

        var secondary = (await host.SendAsync(new GetSecondarySalesQuery(today, today, PrincipalId: s.Supplier))).Value.Single();
        // The sale's 10 pens are worth 100, and the shop type comes from the route entry.
        Assert.Equal(("C1", "Retail", "PEN", 10m, 100m), (secondary.ShopCode, secondary.ShopType, secondary.ItemCode, secondary.Quantity, secondary.Value));

        var van = GSeed.Ok(await host.SendAsync(new SaveVehicleCommand(null, "LEA-1", "Van", "Akram", "", null, null)));
        var sheet = GSeed.Ok(await host.SendAsync(new SaveLoadSheetCommand(null, today, van, route, null, null, null, [sale.Id])));
        // Closing the sheet marks its one invoice as delivered.
        await host.SendAsync(new CloseLoadSheetCommand(sheet, [new LoadDeliveryInput(sale.Id, DeliveryStatus.Delivered, null, null)]));
        // A cancelled sheet is no load.
        var cancelled = GSeed.Ok(await host.SendAsync(new SaveLoadSheetCommand(null, today, van, route, null, null, null, [(await s.SellAsync(host, today)).Id])));
        Assert.True((await host.SendAsync(new ChangeLoadSheetCommand(cancelled, true))).IsSuccess);
        var costs = (await host.SendAsync(new GetVehicleCostsQuery(today, today))).Value.Single();
        // The cancelled sheet adds nothing, so the van shows one load, one invoice and the 200
        // delivered.
        Assert.Equal(("LEA-1 · Van", 1, 1, 200m), (costs.Vehicle, costs.Loads, costs.Invoices, costs.Delivered));
    }
}
