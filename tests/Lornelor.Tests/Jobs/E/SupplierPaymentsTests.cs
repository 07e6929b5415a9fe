/*
 * Pays a supplier three times, once against a bill and twice on account. It then checks the
 * supplier's balance, the bill's paid amount and two account nets, and that a zero amount is
 * refused.
 */
using Lornelor.Application.Features.Purchases;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class SupplierPaymentsTests
{
    [Fact]
    public async Task Payment_settles_bill_lowers_supplier_and_posts()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        var bill = Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier,
            [new DocumentLineInput(shop.Widget, 10m, 10m), new DocumentLineInput(shop.Gadget, 5m, 20m)])));

        var no = Ok(await host.SendAsync(new CreateSupplierPaymentCommand(shop.Supplier, 150m, bill.Id, "CHQ-1")));
        Ok(await host.SendAsync(new CreateSupplierPaymentCommand(shop.Supplier, 20m)));
        // Each payment gets its own number.
        Assert.NotEqual(no, Ok(await host.SendAsync(new CreateSupplierPaymentCommand(shop.Supplier, 5m))));

        Assert.Equal(25m, await shop.Read(db => db.Suppliers.Where(s => s.Id == shop.Supplier).Select(s => s.OutstandingBalance).FirstAsync()));
        // Only the 150 paid against the bill counts on it. The 20 and 5 paid on account lower the
        // supplier's balance but not the bill.
        Assert.Equal(150m, await shop.Read(db => db.PurchaseInvoices.Where(i => i.Id == bill.Id).Select(i => i.PaidAmount).FirstAsync()));
        Assert.Equal(-25m, await shop.Net("2101001"));
        // 150 + 20 + 5 = 175 paid out, so 200 − 175 = 25 is still owed.
        Assert.Equal(-175m, await shop.Net("1101001"));
        await shop.AssertBooksBalance();
        Assert.Equal("Amount must be greater than zero.", (await host.SendAsync(new CreateSupplierPaymentCommand(shop.Supplier, 0m))).Error);
    }
}
