/*
 * Checks purchase bills end to end. A direct bill takes stock in at its line prices, posts
 * balanced entries split between inventory, tax and supplier, and raises the supplier's balance. A
 * bill replaced in place keeps its number, shows in the purchase lists and counts, and a
 * cancellation reverses stock, books and balance. A zero-quantity line refuses the whole bill, and
 * a second cancellation is refused.
 */
using Lornelor.Application.Features.Purchases;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class PurchaseBillsTests
{
    [Fact]
    public async Task Direct_bill_takes_stock_in_at_cost_posts_balanced_and_raises_supplier()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);

        var bill = Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier,
            [new DocumentLineInput(shop.Widget, 10m, 12m), new DocumentLineInput(shop.Gadget, 4m, 25m)],
            TaxAmount: 18m, SupplierBillNumber: "INV-77", WarehouseId: shop.Branch)));
        // The lines are 10×12 + 4×25, which is 120 + 100 = 220, and with tax of 18 the total is
        // 238.
        Assert.Equal(238m, bill.TotalAmount);

        Assert.Equal(10m, await shop.OnHand(shop.Widget, shop.Branch));
        Assert.Equal(4m, await shop.OnHand(shop.Gadget, shop.Branch));
        var costs = await shop.Read(db => db.ProductStocks.Where(s => s.WarehouseId == shop.Branch)
            .Select(s => s.AverageCost).OrderBy(c => c).ToListAsync());
        // Each item's average cost in Branch Store equals its line price, because this is the
        // first stock there.
        Assert.Equal([12m, 25m], costs);
        // Inventory takes the 220 of goods, 1106001 takes the 18 of tax, and 2101001 is credited
        // the full 238.
        Assert.Equal(220m, await shop.Net("1104001"));
        Assert.Equal(18m, await shop.Net("1106001"));
        Assert.Equal(-238m, await shop.Net("2101001"));
        await shop.AssertBooksBalance();
        Assert.Equal(238m, await shop.Read(db => db.Suppliers.Where(s => s.Id == shop.Supplier).Select(s => s.OutstandingBalance).FirstAsync()));

        var zero = await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier, [new DocumentLineInput(shop.Widget, 0m, 12m)]));
        // The zero-quantity line refuses the bill.
        Assert.Equal("Each item's quantity must be more than zero.", zero.Error);
        // The refused bill is not stored, so the count stays at 1.
        Assert.Equal(1, await shop.Read(db => db.PurchaseInvoices.CountAsync()));
    }

    [Fact]
    public async Task Bill_replace_cancel_and_the_purchase_lists()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        // No warehouse is given, so the stock goes into Main, the store created as default.
        var bill = Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier,
            [new DocumentLineInput(shop.Widget, 5m, 10m), new DocumentLineInput(shop.Gadget, 2m, 20m)], SupplierBillNumber: "A-1")));

        var copy = Ok(await host.SendAsync(new GetPurchaseBillCopyQuery(bill.Id)));
        Assert.Equal(("A-1", 2), (copy.SupplierBillNumber, copy.Lines.Count));
        // The replacement lines are 3×10 + 1×20, which is 50.
        var replaced = Ok(await host.SendAsync(new ReplacePurchaseInvoiceCommand(bill.Id,
            new CreatePurchaseInvoiceCommand(shop.Supplier, [new DocumentLineInput(shop.Widget, 3m, 10m), new DocumentLineInput(shop.Gadget, 1m, 20m)]))));
        // The replaced bill keeps the original document number.
        Assert.Equal((bill.DocumentNumber, 50m), (replaced.DocumentNumber, replaced.TotalAmount));
        // Stock shows the replacement's 3 and 1, not those amounts added to the old 5 and 2.
        Assert.Equal((3m, 1m), (await shop.OnHand(shop.Widget, shop.Main), await shop.OnHand(shop.Gadget, shop.Main)));
        Assert.Equal(50m, await shop.Read(db => db.Suppliers.Where(s => s.Id == shop.Supplier).Select(s => s.OutstandingBalance).FirstAsync()));
        Assert.Equal(-50m, await shop.Net("2101001"));

        var docs = Ok(await host.SendAsync(new GetPurchaseDocumentsQuery()));
        Assert.Contains(docs, d => d.Id == replaced.Id && d.CanCancel);
        // The count query agrees with the number of listed documents.
        Assert.Equal(docs.Count, Ok(await host.SendAsync(new CountPurchaseDocumentsQuery())));
        Assert.Contains(Ok(await host.SendAsync(new GetPurchaseDocumentKeysQuery(false))), k => k.Id == replaced.Id);
        Assert.Equal(2, Ok(await host.SendAsync(new GetPurchaseDocumentQuery(replaced.Id, false))).Lines.Count);

        // Cancelling brings stock, the supplier account, inventory and the supplier's balance all
        // back to 0.
        Ok(await host.SendAsync(new CancelPurchaseInvoiceCommand(replaced.Id, "Returned")));
        Assert.Equal(0m, await shop.OnHand(shop.Widget, shop.Main));
        Assert.Equal(0m, await shop.Net("2101001"));
        Assert.Equal(0m, await shop.Net("1104001"));
        Assert.Equal(0m, await shop.Read(db => db.Suppliers.Where(s => s.Id == shop.Supplier).Select(s => s.OutstandingBalance).FirstAsync()));
        await shop.AssertBooksBalance();
        // A second cancellation of the same bill fails.
        Assert.True((await host.SendAsync(new CancelPurchaseInvoiceCommand(replaced.Id))).IsFailure);
    }
}
