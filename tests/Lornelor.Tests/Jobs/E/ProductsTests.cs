/*
 * Covers one product from creation with opening stock through update, listing and deletion,
 * including the refusal of a duplicate code, a negative opening quantity and a second delete.
 * Opening stock posts to inventory 1104001 against 3101005.
 */
using Lornelor.Application.Features.Products;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class ProductsTests
{
    [Fact]
    public async Task Product_create_with_opening_stock_update_list_delete()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);

        // The code "c-7" is stored as "C-7". The opening stock of 10 at 25 adds 250 to inventory
        // in Branch Store.
        var id = Ok(await host.SendAsync(new CreateProductCommand("c-7", "Cable", CostPrice: 20m, SalePrice: 35m,
            OpeningWarehouseId: shop.Branch, OpeningQuantity: 10m, OpeningUnitCost: 25m, HsCode: "8536.9090", KeepUnit: true)));
        Assert.Equal(10m, await shop.OnHand(id, shop.Branch));
        Assert.Equal(250m, await shop.Net("1104001"));
        Assert.Equal(-250m, await shop.Net("3101005"));
        await shop.AssertBooksBalance();

        // "C-7" clashes with the stored "C-7" from "c-7", so the duplicate check ignores case.
        var dup = await host.SendAsync(new CreateProductCommand("C-7", "Cable again", HsCode: "8536.9090", KeepUnit: true));
        Assert.Equal("Product code already exists for this company.", dup.Error);
        // A negative opening quantity is refused.
        var negative = await host.SendAsync(new CreateProductCommand("C-8", "Bad", OpeningQuantity: -1m, HsCode: "8536.9090", KeepUnit: true));
        Assert.True(negative.IsFailure);

        var dto = Ok(await host.SendAsync(new GetProductByIdQuery(id)));
        Assert.Equal(("C-7", 10m), (dto.Code, dto.TotalStock));
        Ok(await host.SendAsync(new UpdateProductCommand(id, "C-7", "899001", "Cable 2m", null, null, null, null,
            20m, 40m, 1m, 2m, true, HsCode: "8536.9090", KeepUnit: true)));
        var list = Ok(await host.SendAsync(new GetProductsQuery()));
        // The shop's 2 products plus Cable make 3.
        Assert.Equal(3, list.Count);
        Assert.Contains(list, p => p.Name == "Cable 2m" && p.SalePrice == 40m && p.Barcode == "899001");

        Ok(await host.SendAsync(new DeleteProductCommand(shop.Gadget)));
        Assert.Equal(2, Ok(await host.SendAsync(new GetProductsQuery())).Count);
        // Deleting an already deleted product fails.
        Assert.True((await host.SendAsync(new DeleteProductCommand(shop.Gadget))).IsFailure);
    }
}
