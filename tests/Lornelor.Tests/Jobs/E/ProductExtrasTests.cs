/*
 * Covers the item extras and the product spreadsheet import. The first test works through
 * barcodes, sizes and colours as variants, images, unit and alias details, and the item card after
 * a purchase. The second shows that an import with any bad row changes nothing, that a clean file
 * creates new codes and updates existing ones matched without regard to case, and that quoted
 * multi-line cells are accepted.
 */
using Lornelor.Application.Features.Products;
using Lornelor.Application.Features.Products.Commands;
using Lornelor.Application.Features.Purchases;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class ProductExtrasTests
{
    [Fact]
    public async Task Barcode_variants_image_details_and_the_item_card()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);

        // The surrounding spaces are trimmed, so the stored barcode is "899100".
        Ok(await host.SendAsync(new SetProductBarcodeCommand(shop.Widget, " 899100 ")));
        // A barcode already held by one item is refused for another.
        Assert.Equal("Barcode 899100 is already used by another item.", (await host.SendAsync(new SetProductBarcodeCommand(shop.Gadget, "899100"))).Error);
        Assert.Equal("899100", Ok(await host.SendAsync(new GetProductByIdQuery(shop.Widget))).Barcode);
        // An empty barcode clears the value to null rather than storing an empty string.
        Ok(await host.SendAsync(new SetProductBarcodeCommand(shop.Widget, "")));
        Assert.Null(await shop.Read(db => db.Products.Where(p => p.Id == shop.Widget).Select(p => p.Barcode).FirstAsync()));

        // The blank size is dropped, leaving 2 sizes × 2 colours, which is 4 variants.
        Assert.Equal(4, Ok(await host.SendAsync(new CreateItemVariantsCommand(shop.Widget, ["S", "m", " "], ["Red", "jet black"]))));
        // "s"/"RED" match the existing S/Red variant regardless of case, so none are created.
        Assert.Equal(0, Ok(await host.SendAsync(new CreateItemVariantsCommand(shop.Widget, ["s"], ["RED"]))));
        var variants = await shop.Read(db => db.Products.Where(p => p.ParentProductId == shop.Widget)
            .Select(p => new { p.Code, p.Name, p.SalePrice, p.HsCode }).ToListAsync());
        // Each code is the parent code, then the size and colour in upper case with spaces
        // removed: "jet black" becomes JETBLACK.
        Assert.Equal(["W-1-M-JETBLACK", "W-1-M-RED", "W-1-S-JETBLACK", "W-1-S-RED"], variants.Select(v => v.Code).Order());
        // Every variant takes the parent's sale price of 15 and its HS code.
        Assert.All(variants, v => Assert.Equal((15m, "8536.9090"), (v.SalePrice, v.HsCode)));
        // The variant names keep the original casing and spaces of the size and colour.
        Assert.Contains(variants, v => v.Name == "Widget S jet black");
        var variant = await shop.Read(db => db.Products.Where(p => p.Code == "W-1-S-RED").Select(p => p.Id).FirstAsync());
        // Variants of a variant are refused.
        Assert.EndsWith("is itself a variant. Make variants from the main item.", (await host.SendAsync(new CreateItemVariantsCommand(variant, ["L"], []))).Error);
        // A list holding only blanks counts as empty.
        Assert.Equal("Enter at least one size or colour.", (await host.SendAsync(new CreateItemVariantsCommand(shop.Gadget, [], [" "]))).Error);

        // The command returns the stored image path, which is then read back from the product.
        var path = Ok(await host.SendAsync(new UpdateProductImageCommand(shop.Gadget, [0x89, 0x50, 0x4E, 0x47], "gadget.png")));
        Assert.Equal(path, await shop.Read(db => db.Products.Where(p => p.Id == shop.Gadget).Select(p => p.ImagePath).FirstAsync()));
        // An unknown product id is refused.
        Assert.Equal("Product not found.", (await host.SendAsync(new UpdateProductImageCommand(Guid.NewGuid(), [1], "x.png"))).Error);

        // Gadget's second unit is set to Box, with a factor of 12.
        Ok(await host.SendAsync(new SetItemDetailsCommand(shop.Gadget, false, "Box", 12m)));
        Ok(await host.SendAsync(new SetItemExtrasCommand(shop.Gadget, "Gizmo", "Gadget (boxed)", shop.Supplier, null, null)));
        Assert.Equal("The usual supplier was not found.", (await host.SendAsync(new SetItemExtrasCommand(shop.Gadget, null, null, Guid.NewGuid(), null, null))).Error);
        var gadget = await shop.Read(db => db.Products.Where(p => p.Id == shop.Gadget)
            .Select(p => new { p.SecondUnit, p.SecondUnitFactor, p.Alias, p.DefaultSupplierId }).FirstAsync());
        Assert.Equal(("Box", 12m, "Gizmo", (Guid?)shop.Supplier), (gadget.SecondUnit, gadget.SecondUnitFactor, gadget.Alias, gadget.DefaultSupplierId));

        // Buying 3 gadgets at 20 into Branch Store gives the card its only movement.
        Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier, [new DocumentLineInput(shop.Gadget, 3m, 20m)], WarehouseId: shop.Branch)));
        var card = Ok(await host.SendAsync(new GetItemCardQuery(shop.Gadget)));
        // The card shows 3 × 20 = 60 in total and bought, from 1 purchase bill.
        Assert.Equal((3m, 60m, 3m, 60m, 1), (card.TotalQuantity, card.TotalValue, card.BoughtQuantity, card.BoughtValue, card.PurchaseBills));
        // The card's year starts where the default accounting period for today starts.
        Assert.Equal(Lornelor.Application.Features.Accounting.AccountingPeriod.Default(DateTime.Today).Start, card.YearFrom);
        // Only Branch Store has a non-zero quantity.
        Assert.Equal("Branch Store", Assert.Single(card.Warehouses, w => w.Quantity != 0).Warehouse);
    }

    [Fact]
    public async Task Product_spreadsheet_import_creates_updates_or_refuses_the_whole_file()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);

        // Row 3 counts the header as row 1. N-2 has no name and a price of "abc", so the whole
        // file is refused and even the valid N-1 row is not created.
        var bad = Ok(await host.SendAsync(new ImportProductsCommand("Code,Name,Sale Price\nN-1,Nut,2\nN-2,,abc\n")));
        Assert.Equal((0, 0), (bad.CreatedCount, bad.UpdatedCount));
        Assert.Contains(bad.Issues, i => i.RowNumber == 3);
        // Only the shop's two products exist.
        Assert.Equal(2, await shop.Read(db => db.Products.CountAsync()));

        // "w-1" matches the existing W-1 without regard to case and updates it, while N-1 and N-2
        // are new, giving 2 created and 1 updated.
        var done = Ok(await host.SendAsync(new ImportProductsCommand(
            "Code,Name,Cost Price,Sale Price,HS Code\nw-1,Widget Large,11,16,8536.9090\nN-1,Nut,1,2,7318.1600\nN-2,Bolt,3,5,7318.1500\n")));
        Assert.Equal((2, 1), (done.CreatedCount, done.UpdatedCount));
        Assert.Empty(done.Issues);
        var list = Ok(await host.SendAsync(new GetProductsQuery()));
        // The shop's 2 products plus the 2 new ones make 4.
        Assert.Equal(4, list.Count);
        Assert.Contains(list, p => p.Id == shop.Widget && p.Name == "Widget Large" && p.SalePrice == 16m);
        Assert.Contains(list, p => p.Code == "N-2" && p.CostPrice == 3m);
        // A quoted cell may hold a line break, as the export writes it.
        Assert.Empty(Ok(await host.SendAsync(new ImportProductsCommand("Code,Name,Description\nN-3,Washer,\"Flat\nM8\"\n"))).Issues);
    }
}
