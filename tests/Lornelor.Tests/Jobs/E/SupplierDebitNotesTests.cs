/*
 * Covers supplier debit notes, raised either against a bill or on their own. A note's amount comes
 * from its lines, and ReduceStock takes the goods back out of stock. The note lowers the bill's
 * unpaid part and the supplier's outstanding balance, and the accounts must still balance
 * afterwards. A note cannot debit more of a product than its bill has left after earlier notes,
 * and a refused note is not saved. Replacing a note undoes the old one's stock, balances and
 * postings, keeps its document number, and stores the result under a new id.
 */
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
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
        // The lines give 2 × 10 + 1 × 20 = 40, even though the amount passed in was 0.
        Assert.Equal(40m, note.Amount);
        Assert.Equal((8m, 4m), (await shop.OnHand(shop.Widget, shop.Main), await shop.OnHand(shop.Gadget, shop.Main)));
        // The bill's 10 × 10 + 5 × 20 = 200, less the note's 40.
        Assert.Equal(160m, await shop.Read(db => db.Suppliers.Where(s => s.Id == shop.Supplier).Select(s => s.OutstandingBalance).FirstAsync()));
        // The note counts as 40 paid on the bill.
        Assert.Equal(40m, await shop.Read(db => db.PurchaseInvoices.Where(i => i.Id == bill.Id).Select(i => i.PaidAmount).FirstAsync()));
        // Account 1104001 holds what stays in stock, 8 × 10 + 4 × 20 = 160. The other three
        // accounts carry the remaining 160 and the note's 40 as equal and opposite nets.
        Assert.Equal((160m, -160m, -40m, 40m),
            (await shop.Net("1104001"), await shop.Net("2101001"), await shop.Net("5101003"), await shop.Net("5101005")));
        await shop.AssertBooksBalance();

        var tooMuch = await host.SendAsync(new CreateSupplierDebitNoteCommand(shop.Supplier, 0m,
            Lines: [new DocumentLineInput(shop.Widget, 9m, 10m)], PurchaseInvoiceId: bill.Id));
        // 10 billed less 2 already debited leaves 8, so a note for 9 is refused.
        Assert.StartsWith("Only 8 of Widget is left to debit", tooMuch.Error);
        // The refused note left nothing behind, so there is still only one note.
        Assert.Single(Ok(await host.SendAsync(new GetSupplierDebitNotesQuery())));
        Assert.Equal(1, Ok(await host.SendAsync(new CountSupplierDebitNotesQuery())));
    }

    [Fact]
    public async Task Debit_note_books_the_stock_it_takes_back_in_whole_paisa()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier,
            [new DocumentLineInput(shop.Widget, 2m, 10m), new DocumentLineInput(shop.Widget, 1m, 11m)])));
        // No bill is named here. The widgets in stock are 2 at 10 and 1 at 11, an average of 31 /
        // 3 = 10.333…
        Ok(await host.SendAsync(new CreateSupplierDebitNoteCommand(shop.Supplier, 0m, Lines: [new DocumentLineInput(shop.Widget, 1m, 11m)], ReduceStock: true)));
        // One unit leaves at that average rounded to 10.33, leaving 31 − 10.33 = 20.67. The note's
        // price of 11 does not set the stock value.
        Assert.Equal((20.67m, 10.33m), (await shop.Net("1104001"), await shop.Net("5101005")));
        await shop.AssertBooksBalance();
    }

    [Fact]
    public async Task Debit_note_against_a_bill_takes_its_serial_numbers_back_out()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        Ok(await host.SendAsync(new Lornelor.Application.Features.Inventory.SetProductTrackingCommand(shop.Gadget, false, true)));
        var bill = Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier, [new DocumentLineInput(shop.Gadget, 1m, 20m, Serials: "SN-1")])));
        // The note names no serial. Because it is tied to the bill, it takes out the serial that
        // bill brought in.
        Ok(await host.SendAsync(new CreateSupplierDebitNoteCommand(shop.Supplier, 0m, Lines: [new DocumentLineInput(shop.Gadget, 1m, 20m)], ReduceStock: true, PurchaseInvoiceId: bill.Id)));
        Assert.Empty(Ok(await host.SendAsync(new Lornelor.Application.Features.Inventory.GetSerialNumbersQuery(InStockOnly: true))));
    }

    [Fact]
    public async Task Replacing_a_debit_note_keeps_its_number_and_undoes_the_old_one()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        var bill = Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier,
            [new DocumentLineInput(shop.Widget, 10m, 10m), new DocumentLineInput(shop.Gadget, 5m, 20m)])));
        var note = Ok(await host.SendAsync(new CreateSupplierDebitNoteCommand(shop.Supplier, 0m, Reason: "Damaged",
            Lines: [new DocumentLineInput(shop.Widget, 2m, 10m)], ReduceStock: true, PurchaseInvoiceId: bill.Id)));
        var source = Assert.Single(Ok(await host.SendAsync(new GetDebitNoteSourcesQuery(shop.Supplier))));
        // The source total is the bill's full 200.
        Assert.Equal((bill.Id, 200m), (source.Id, source.Total));
        // What is left on each line is the billed quantity less what was debited: 10 − 2 and 5 −
        // 0.
        Assert.Equal([8m, 5m], source.Lines.Select(l => l.Left));
        // ExceptNoteId leaves the note being edited out of the count, so its own 2 widgets are
        // available again.
        Assert.Equal([10m, 5m], Assert.Single(Ok(await host.SendAsync(new GetDebitNoteSourcesQuery(shop.Supplier, ExceptNoteId: note.Id)))).Lines.Select(l => l.Left));

        var other = Ok(await host.SendAsync(new CreateSupplierCommand("S-2", "Other Supply")));
        var corrected = new CreateSupplierDebitNoteCommand(shop.Supplier, 0m, Reason: "Damaged",
            Lines: [new DocumentLineInput(shop.Widget, 1m, 10m), new DocumentLineInput(shop.Gadget, 2m, 20m)], ReduceStock: true, PurchaseInvoiceId: bill.Id);
        Assert.StartsWith("An edited debit note stays with the same supplier.",
            (await host.SendAsync(new ReplaceSupplierDebitNoteCommand(note.Id, corrected with { SupplierId = other }))).Error);
        var edited = Ok(await host.SendAsync(new ReplaceSupplierDebitNoteCommand(note.Id, corrected)));
        // 1 × 10 + 2 × 20 = 50, kept under the old document number.
        Assert.Equal((note.DocumentNumber, 50m), (edited.DocumentNumber, edited.Amount));
        // The old note's 2 widgets come back before the new note takes 1, and 2 gadgets leave: 10
        // − 1 = 9 widgets and 5 − 2 = 3 gadgets.
        Assert.Equal((9m, 3m), (await shop.OnHand(shop.Widget, shop.Main), await shop.OnHand(shop.Gadget, shop.Main)));
        Assert.Equal(150m, await shop.Read(db => db.Suppliers.Where(s => s.Id == shop.Supplier).Select(s => s.OutstandingBalance).FirstAsync()));
        Assert.Equal(50m, await shop.Read(db => db.PurchaseInvoices.Where(i => i.Id == bill.Id).Select(i => i.PaidAmount).FirstAsync()));
        Assert.Equal((150m, -150m, -50m, 50m),
            (await shop.Net("1104001"), await shop.Net("2101001"), await shop.Net("5101003"), await shop.Net("5101005")));
        await shop.AssertBooksBalance();
        Assert.Equal([9m, 3m], Assert.Single(Ok(await host.SendAsync(new GetDebitNoteSourcesQuery(shop.Supplier)))).Lines.Select(l => l.Left));
        Assert.Equal(edited.Id, Assert.Single(Ok(await host.SendAsync(new GetSupplierDebitNotesQuery()))).Id);
        // The old id no longer exists after replacement, so the edited note lives under a
        // different id.
        Assert.Equal("Debit note not found.", (await host.SendAsync(new ReplaceSupplierDebitNoteCommand(note.Id, corrected))).Error);
    }
}
