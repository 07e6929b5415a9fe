/*
 * Tests the item master lists: units, brands, categories and item groups can be created, updated,
 * listed and deleted. A unit or group in use by an item can't be deleted.
 */
using Lornelor.Application.Features.MasterData;
using Lornelor.Application.Features.Products;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class ItemMastersTests
{
    [Fact]
    public async Task Units_brands_categories_and_item_groups_round_trip()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);

        var box = Ok(await host.SendAsync(new CreateUnitCommand("Box", "bx")));
        Ok(await host.SendAsync(new CreateUnitCommand("Crate", "crt")));
        var brand = Ok(await host.SendAsync(new CreateBrandCommand("Acme", "House brand")));
        Ok(await host.SendAsync(new CreateBrandCommand("Zeta")));
        var category = Ok(await host.SendAsync(new CreateCategoryCommand("Tools")));
        var group = Ok(await host.SendAsync(new CreateItemGroupCommand("Hardware", false)));
        // A name of only spaces fails.
        Assert.True((await host.SendAsync(new CreateItemGroupCommand("  ", false))).IsFailure);

        // The Box unit becomes Carton with the symbol ctn.
        Ok(await host.SendAsync(new UpdateUnitCommand(box, "Carton", "ctn", true)));
        Ok(await host.SendAsync(new UpdateBrandCommand(brand, "Acme Ltd", "House brand", true)));
        // The category is renamed and saved inactive, which the list shows.
        Ok(await host.SendAsync(new UpdateCategoryCommand(category, "Hand tools", "", false)));
        Ok(await host.SendAsync(new UpdateItemGroupCommand(group, "Hardware & tools", false, null, true)));

        Assert.Contains(Ok(await host.SendAsync(new GetUnitsQuery())), u => u.Name == "Carton" && u.Symbol == "ctn");
        Assert.Equal(2, Ok(await host.SendAsync(new GetBrandsQuery())).Count);
        Assert.Contains(Ok(await host.SendAsync(new GetCategoriesQuery())), c => c.Name == "Hand tools" && !c.IsActive);

        // In use (the unit matched by name, ignoring case): a unit on an item and an item group with items can't be deleted.
        var item = Ok(await host.SendAsync(new CreateProductCommand("B-1", "Bolt", UnitId: box, UnitOfMeasure: "carton", HsCode: "8536.9090", KeepUnit: true)));
        // The item joins the group by the group's new name.
        Ok(await host.SendAsync(new SetItemDetailsCommand(item, false, "", 0m, "Hardware & tools")));
        // The unit on the item blocks its deletion, and the error gives the count of items using
        // it.
        Assert.StartsWith("1 item uses the unit Carton", (await host.SendAsync(new DeleteUnitCommand(box))).Error);
        Assert.Contains("item(s) are in", (await host.SendAsync(new DeleteItemGroupCommand(group))).Error);
        // The group reports one item.
        Assert.Equal(1, Assert.Single(Ok(await host.SendAsync(new GetItemGroupsQuery()))).ItemCount);

        // The brand and category are unused, so they delete; Zeta is then the one brand left.
        Ok(await host.SendAsync(new DeleteBrandCommand(brand)));
        Ok(await host.SendAsync(new DeleteCategoryCommand(category)));
        Assert.Single(Ok(await host.SendAsync(new GetBrandsQuery())));
        Assert.Empty(Ok(await host.SendAsync(new GetCategoriesQuery())));
    }
}
