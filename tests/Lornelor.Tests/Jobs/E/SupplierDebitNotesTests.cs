using Lornelor.Application.Features.Purchases;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class SupplierDebitNotesTests
{
    [Fact]
    public async Task Debit_note_against_bill_lowers_balance_and_takes_stock_back()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        var bill = Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier,
            [new DocumentLineInput(shop.Widget, 10m, 10m), new DocumentLineInput(shop.Gadget, 5m, 20m)])));

        var note = Ok(await host.SendAsync(new CreateSupplierDebitNoteCommand(shop.Supplier, 0m, Reason: "Damaged",
            Lines: [new DocumentLineInput(shop.Widget, 2m, 10m), new DocumentLineInput(shop.Gadget, 1m, 20m)],
            ReduceStock: true, PurchaseInvoiceId: bill.Id)));
        Assert.Equal(40m, note.Amount);
        Assert.Equal((8m, 4m), (await shop.OnHand(shop.Widget, shop.Main), await shop.OnHand(shop.Gadget, shop.Main)));
        Assert.Equal(160m, await shop.Read(db => db.Suppliers.Where(s => s.Id == shop.Supplier).Select(s => s.OutstandingBalance).FirstAsync()));
        Assert.Equal(40m, await shop.Read(db => db.PurchaseInvoices.Where(i => i.Id == bill.Id).Select(i => i.PaidAmount).FirstAsync()));
        Assert.Equal((160m, -160m, -40m, 40m),
            (await shop.Net("1104001"), await shop.Net("2101001"), await shop.Net("5101003"), await shop.Net("5101005")));
        await shop.AssertBooksBalance();

        var tooMuch = await host.SendAsync(new CreateSupplierDebitNoteCommand(shop.Supplier, 0m,
            Lines: [new DocumentLineInput(shop.Widget, 9m, 10m)], PurchaseInvoiceId: bill.Id));
        Assert.StartsWith("Only 8 of Widget is left to debit", tooMuch.Error);
        Assert.Single(Ok(await host.SendAsync(new GetSupplierDebitNotesQuery())));
        Assert.Equal(1, Ok(await host.SendAsync(new CountSupplierDebitNotesQuery())));
    }
}
