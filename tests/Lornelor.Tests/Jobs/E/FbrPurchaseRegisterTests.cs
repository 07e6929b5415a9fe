/*
 * Tests importing an FBR purchase register. Rows sharing an invoice number become one purchase
 * bill, rows with problems are reported by row number and column, and importing the same rows
 * again counts them as already imported rather than billing them twice.
 */
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Purchases;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class FbrPurchaseRegisterTests
{
    /// <summary>
    /// Only the row number, invoice, seller registration number, item, quantity, value, tax and HS
    /// code vary; date, buyer, sale type, rate and unit are fixed.
    /// </summary>
    static FbrPurchaseRow Row(int no, string invoice, string seller, string item, decimal qty, decimal value, decimal tax, string hs = "8536.9090") =>
        new(no, invoice, DateTime.Today, seller, "Karachi Traders", "Goods at standard rate", qty, item, hs, "18%", "Numbers, pieces, units",
            value, tax, null, null, 0m, 0m);

    [Fact]
    public async Task Register_rows_become_one_bill_per_invoice_problem_rows_and_repeats_are_reported()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        var seller = Ok(await host.SendAsync(new CreateSupplierCommand("S-2", "Karachi Traders", NTNCNIC: "1234567-8")));

        // INV-1 has two good rows; INV-2 has an unknown seller number; INV-3 has a row with an
        // unknown item and HS code beside a good one.
        FbrPurchaseRow[] rows =
        [
            Row(2, "INV-1", "12345678", "Widget", 10m, 1_000m, 180m),
            Row(3, "INV-1", "1234567-8", "gadget", 2m, 400m, 72m),
            Row(4, "INV-2", "9999999", "Widget", 1m, 100m, 18m),
            Row(5, "INV-3", "12345678", "Sprocket", 1m, 50m, 9m, hs: "0000.0000"),
            Row(6, "INV-3", "12345678", "Widget", 1m, 100m, 18m),
        ];
        var result = Ok(await host.SendAsync(new ImportFbrPurchaseRegisterCommand(rows)));
        // Two rows imported and one bill made, the INV-1 bill.
        Assert.Equal((1, 2, 0), (result.InvoicesCreated, result.RowsImported, result.AlreadyImported));
        // Problems are reported for rows 4, 5 and 6, and row 6 shares its invoice with row 5.
        Assert.Equal([4, 5, 6], result.Problems.Select(p => p.RowNumber));
        Assert.Equal([FbrRegisterColumns.SellerRegNo], result.Problems[0].Columns);
        Assert.Equal([FbrRegisterColumns.Description, FbrRegisterColumns.HsCode], result.Problems[1].Columns);
        Assert.False(result.AllGood);

        var bill = await shop.Read(db => db.PurchaseInvoices.Include(i => i.Lines).SingleAsync());
        // The bill goes to the supplier matched by registration number; its total is 1000 + 180 +
        // 400 + 72 = 1652.
        Assert.Equal((seller, "INV-1", 2, 1_652m), (bill.SupplierId, bill.SupplierBillNumber, bill.Lines.Count, bill.TotalAmount));
        Assert.Equal(10m, await shop.OnHand(shop.Widget, shop.Main));
        // 1106001 gets the two rows' sales tax, 180 + 72 = 252.
        Assert.Equal(252m, await shop.Net("1106001"));
        await shop.AssertBooksBalance();

        // Sending the INV-1 rows again creates nothing, counts both as already imported, and
        // reports no problems.
        var again = Ok(await host.SendAsync(new ImportFbrPurchaseRegisterCommand(rows[..2])));
        Assert.Equal((0, 2, true), (again.InvoicesCreated, again.AlreadyImported, again.AllGood));
        Assert.Equal(1, await shop.Read(db => db.PurchaseInvoices.CountAsync()));
        // An empty register is rejected.
        Assert.Equal("The register has no rows to import.", (await host.SendAsync(new ImportFbrPurchaseRegisterCommand([]))).Error);
    }
}
