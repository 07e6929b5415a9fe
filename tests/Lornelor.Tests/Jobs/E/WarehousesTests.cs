/*
 * Creates, updates and deletes warehouses, and checks that marking one as default leaves exactly
 * one default in the list.
 */
using Lornelor.Application.Features.MasterData;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class WarehousesTests
{
    [Fact]
    public async Task Warehouses_create_update_keep_one_default_and_delete()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);

        // The count is taken first so the test holds however many warehouses the shop opens with.
        var before = Ok(await host.SendAsync(new GetWarehousesQuery())).Count;
        var third = Ok(await host.SendAsync(new CreateWarehouseCommand("Depot", "DP", "Port Road", IsDefault: true)));
        var list = Ok(await host.SendAsync(new GetWarehousesQuery()));
        Assert.Equal(before + 1, list.Count);
        Assert.Equal(third, Assert.Single(list, w => w.IsDefault).Id);

        // Updating the branch with these flags moves the default away from the depot.
        Ok(await host.SendAsync(new UpdateWarehouseCommand(shop.Branch, "Branch North", "BN", "Mall Road", true, true)));
        list = Ok(await host.SendAsync(new GetWarehousesQuery()));
        Assert.Equal("Branch North", Assert.Single(list, w => w.IsDefault).Name);

        // By the time it is deleted, the depot is no longer the default.
        Ok(await host.SendAsync(new DeleteWarehouseCommand(third)));
        Assert.Equal(before, Ok(await host.SendAsync(new GetWarehousesQuery())).Count);
        // Deleting the same id a second time fails with an error.
        Assert.Equal("Warehouse not found.", (await host.SendAsync(new DeleteWarehouseCommand(third))).Error);
    }
}
