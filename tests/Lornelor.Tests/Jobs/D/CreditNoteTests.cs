/*
 * Covers two sales-side documents. A customer credit note raised against an invoice is checked
 * against the invoiced quantity; it returns stock, posts a balanced journal and appears in the
 * note lists and the saved-note view. A goods dispatch note needs at least one line, is listed as
 * confirmed, and can be cancelled only once.
 */
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Enums;
using Xunit;
using static Lornelor.Tests.Jobs.D.SalesShop;

namespace Lornelor.Tests.Jobs.D;

public class CreditNoteTests
{
    [Fact]
    public async Task Credit_note_against_an_invoice_restocks_lowers_the_balance_and_is_listed()
    {
        await using var shop = await OpenAsync();
        var invoice = Ok(await shop.Send(shop.Invoice()));
        // The 2000 invoice is the one source a credit note can be raised against for this
        // customer.
        var source = Assert.Single(Ok(await shop.Send(new GetCreditNoteSourcesQuery(shop.Customer))));
        Assert.Equal((invoice.Id, 2000m), (source.Id, source.Total));

        // 11 boxes exceed the 10 on the invoice, so the note is refused.
        Assert.StartsWith("Only 10 of Green Tea Box", (await shop.Send(new CreateCustomerCreditNoteCommand(shop.Customer, 0,
            Lines: [new DocumentLineInput(shop.Tea, 11, 100)], RestockItems: true, SalesInvoiceId: invoice.Id))).Error);

        var note = Ok(await shop.Send(new CreateCustomerCreditNoteCommand(shop.Customer, 0, Reason: "Two boxes came back",
            Lines: [new DocumentLineInput(shop.Tea, 2, 100)], RestockItems: true, SalesInvoiceId: invoice.Id)));
        // 2 × 100 = 200 comes off the 2000 balance.
        Assert.Equal(1800m, note.CustomerBalanceAfter);
        // After the invoice, 40 boxes remain, and the 2 restocked make 42.
        Assert.Equal(42m, await shop.StockAsync(shop.Tea));
        var books = await shop.BooksAsync(note.Id);
        Assert.Equal(0m, books.Values.Sum());
        // 4101099 is debited 200 and the customer account 1103001 is credited 200; 1104001 takes
        // 120 for the restocked boxes, offset by −120 elsewhere so the sum stays zero.
        Assert.Equal((200m, -200m, 120m), (books["4101099"], books["1103001"], books["1104001"]));

        var listed = Assert.Single(Ok(await shop.Send(new GetCustomerCreditNotesQuery(shop.Customer))));
        Assert.Equal((note.DocumentNumber, 200m), (listed.DocumentNumber, listed.Amount));
        Assert.Equal(1, Ok(await shop.Send(new CountCustomerCreditNotesQuery(shop.Customer))));
        var saved = Ok(await shop.Send(new GetSavedNoteQuery(SavedNoteKind.Credit, note.Id)));
        // The saved note keeps the source invoice's number, and its one line of 2 boxes.
        Assert.Equal((invoice.InvoiceNumber, 200m), (saved.SourceNumber, saved.Total));
        Assert.Equal(2m, Assert.Single(saved.Lines).Quantity);
    }

    [Fact]
    public async Task Dispatch_note_is_filed_listed_and_cancelled_once()
    {
        await using var shop = await OpenAsync();
        // A note with no lines is refused.
        Assert.Equal("Add at least one line.", (await shop.Send(new CreateGdnCommand(shop.Customer, shop.Warehouse, []))).Error);
        var gdn = Ok(await shop.Send(new CreateGdnCommand(shop.Customer, shop.Warehouse,
            [new DocumentLineInput(shop.Tea, 10, 100), new DocumentLineInput(shop.Sugar, 5, 200)], "Truck 12")));
        // 10 × 100 + 5 × 200 = 2000, and a dispatch note is Confirmed as soon as it is created.
        Assert.Equal((2000m, "Ali Traders", DocumentStatus.Confirmed), (gdn.TotalAmount, gdn.CustomerName, gdn.Status));
        Assert.Equal(gdn.DocumentNumber, Assert.Single(Ok(await shop.Send(new GetGoodsDispatchNotesQuery()))).DocumentNumber);
        Ok(await shop.Send(new CancelGdnCommand(gdn.Id)));
        Assert.Equal(DocumentStatus.Cancelled, Assert.Single(Ok(await shop.Send(new GetGoodsDispatchNotesQuery()))).Status);
        // A second cancel is refused rather than repeated.
        Assert.Equal("Already cancelled.", (await shop.Send(new CancelGdnCommand(gdn.Id))).Error);
    }
}
