/*
 * Tests customs goods declarations. The costing preview spreads duties and charges into landed
 * unit costs, and saving posts exactly the preview's journal lines and brings stock in at those
 * costs. A repeated GD number or an unknown levy code is rejected. Cancelling reverses stock and
 * books, but only after any landed cost on the GD's goods has been cancelled.
 */
using Lornelor.Application.Features.Inventory;
using Lornelor.Application.Features.Purchases;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class ImportGdTests
{
    /// <summary>10 widgets at $1 and 5 gadgets at $4 at 280: duties on the lines, income tax on the GD,
    /// freight by quantity, the duties paid from an advance and the freight owed.</summary>
    static ImportGdInput Gd(Shop shop, string number = "KAPE-HC-1001", string levy = "CD") => new(number, DateTime.Today,
        shop.Supplier, "USD", 280m,
        [
            new ImportGdLineInput(shop.Widget, 10m, 1m, [new(levy, 10m, 280m), new("ST", 18m, 500m)]),
            new ImportGdLineInput(shop.Gadget, 5m, 4m, [new("CD", 10m, 560m), new("ST", 18m, 1000m)]),
        ],
        DutiesPaidFromAccountCode: "1105099",
        GdLevies: [new ImportGdLevyInput("IT", null, 200m)],
        Charges: [new ImportGdChargeInput("Freight", 600m, "2101004", ImportChargeSpread.Quantity)],
        WarehouseId: shop.Main, CprNumber: "CPR-77");

    [Fact]
    public async Task Gd_spreads_landed_cost_its_preview_equals_what_posts_and_cancel_reverses()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);

        var preview = Ok(await host.SendAsync(new PreviewImportGdCostingQuery(Gd(shop))));
        // Widget: 2800 goods, 280 duty plus freight by quantity of 600 × 10/15 = 400, so 680 and a
        // unit cost of (2800 + 680) / 10 = 348. Gadget: 5600, 560 + 200 = 760, so (5600 + 760) / 5
        // = 1272. The ST amounts stay out of cost.
        Assert.Equal([(2800m, 680m, 348m), (5600m, 760m, 1272m)],
            preview.Lines.Select(l => (l.DeclaredRupees, l.OwnDuties + l.ChargesShare, l.UnitCost)));
        // Landed total is 3480 + 6360 = 9840; customs were paid 280 + 500 + 560 + 1000 + 200 =
        // 2540, of which 1500 is input sales tax and 200 is income tax.
        Assert.Equal((9840m, 2540m, 1500m, 200m), (preview.LandedTotal, preview.PaidToCustoms, preview.InputSalesTax, preview.AdvanceIncomeTax));
        Assert.Equal(preview.Postings.Sum(p => p.Debit), preview.Postings.Sum(p => p.Credit));
        // Without a paid-from account even the preview is refused.
        Assert.StartsWith("Choose where the duties and taxes on the GD were paid from",
            (await host.SendAsync(new PreviewImportGdCostingQuery(Gd(shop) with { DutiesPaidFromAccountCode = null }))).Error);

        var id = Ok(await host.SendAsync(new SaveImportGdCommand(null, Gd(shop))));
        // Every account's net balance after saving equals the net of the preview's postings for
        // it.
        foreach (var account in preview.Postings.GroupBy(p => p.AccountCode))
            Assert.Equal(account.Sum(p => p.Debit - p.Credit), await shop.Net(account.Key));
        // Average stock costs equal the preview's landed unit costs.
        Assert.Equal([348m, 1272m], Ok(await host.SendAsync(new GetCurrentStockQuery(shop.Main)))
            .Select(s => s.AverageCost).Order());
        Assert.Equal((10m, 5m), (await shop.OnHand(shop.Widget, shop.Main), await shop.OnHand(shop.Gadget, shop.Main)));
        await shop.AssertBooksBalance();

        var row = Assert.Single(Ok(await host.SendAsync(new GetImportGdsQuery())));
        Assert.Equal((id, 9840m, "CPR-77"), (row.Id, row.LandedTotal, row.CprNumber));
        var detail = Ok(await host.SendAsync(new GetImportGdQuery(id)));
        Assert.Equal((ImportGdStatus.Confirmed, 2, 9840m), (detail.Status, detail.Input.Lines.Count, detail.Costing.LandedTotal));

        // The number is matched after trimming, regardless of case, and the error shows it
        // trimmed.
        Assert.Equal("GD kape-hc-1001 is already recorded.", (await host.SendAsync(new SaveImportGdCommand(null, Gd(shop, " kape-hc-1001 ")))).Error);
        // Using XD as a line levy code makes the save fail.
        Assert.StartsWith("\"XD\" isn't a duty or tax", (await host.SendAsync(new SaveImportGdCommand(null, Gd(shop, "GD-2", "XD")))).Error);

        // A landed cost on the GD's goods holds the GD until it is cancelled.
        var extra = Ok(await host.SendAsync(new PostLandedCostCommand(DateTime.Today, [row.PurchaseInvoiceId!.Value],
            [new LandedCharge("Clearing", 150m, "2101004")], LandedSpread.ByQuantity, null)));
        // The GD can't be cancelled while a landed cost sits on its purchase invoice.
        Assert.Equal("Landed cost LCV-00001 was added to GD KAPE-HC-1001's goods. Cancel it first, then the GD.",
            (await host.SendAsync(new CancelImportGdCommand(id))).Error);
        // The landed cost is cancelled first, then the GD.
        Ok(await host.SendAsync(new CancelLandedCostCommand(extra, DateTime.Today)));
        Ok(await host.SendAsync(new CancelImportGdCommand(id, "Wrong GD")));
        Assert.Equal((0m, 0m), (await shop.OnHand(shop.Widget, shop.Main), await shop.OnHand(shop.Gadget, shop.Main)));
        // Every account the preview touched nets back to zero.
        foreach (var account in preview.Postings.Select(p => p.AccountCode).Distinct())
            Assert.Equal(0m, await shop.Net(account));
        Assert.Equal(ImportGdStatus.Cancelled, Ok(await host.SendAsync(new GetImportGdQuery(id))).Status);
        // A second cancel is refused.
        Assert.Equal("GD KAPE-HC-1001 is already cancelled.", (await host.SendAsync(new CancelImportGdCommand(id))).Error);
    }
}
