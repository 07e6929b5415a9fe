/*
 * Checks that replacing a customer credit note reverses the old note in full and posts a new one
 * under the same document number but a new Id. A refused replacement must leave stock and balance
 * untouched. Where an approval rule covers credit notes, a manager's edit is held for approval
 * instead of being applied.
 */
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.D.SalesShop;

namespace Lornelor.Tests.Jobs.D;

public class ReplaceCreditNoteTests
{
    [Fact]
    public async Task Replaced_credit_note_keeps_its_number_and_moves_stock_and_books_to_the_new_figures()
    {
        await using var shop = await OpenAsync();
        var invoice = Ok(await shop.Send(shop.Invoice()));
        // The invoice sells 10 tea and 5 sugar for 2000; the restocked note then gives tea 40 + 2
        // = 42 and a balance of 2000 − 200 = 1800.
        var old = Ok(await shop.Send(new CreateCustomerCreditNoteCommand(shop.Customer, 0,
            Lines: [new DocumentLineInput(shop.Tea, 2, 100)], RestockItems: true, SalesInvoiceId: invoice.Id)));
        Assert.Equal((42m, 1800m), (await shop.StockAsync(shop.Tea), await shop.BalanceAsync()));

        // Moving the note to another customer is refused before anything is reversed.
        var other = Ok(await shop.Send(new CreateCustomerCommand("", "Bashir Stores")));
        // The corrected figures are 3 × 100 + 200 = 500.
        var corrected = new CreateCustomerCreditNoteCommand(shop.Customer, 0, Reason: "Three tea and a sugar bag came back",
            Lines: [new DocumentLineInput(shop.Tea, 3, 100), new DocumentLineInput(shop.Sugar, 1, 200)], RestockItems: true, SalesInvoiceId: invoice.Id);
        Assert.StartsWith("An edited credit note stays with the same customer.",
            (await shop.Send(new ReplaceCustomerCreditNoteCommand(old.Id, corrected with { CustomerId = other }))).Error);
        // Figures match those from before the refused attempt, so no reversal ran.
        Assert.Equal((42m, 1800m), (await shop.StockAsync(shop.Tea), await shop.BalanceAsync()));

        var note = Ok(await shop.Send(new ReplaceCustomerCreditNoteCommand(old.Id, corrected)));
        Assert.Equal(old.DocumentNumber, note.DocumentNumber);
        Assert.NotEqual(old.Id, note.Id);
        // The balance becomes 2000 − 500 = 1500, with the old 200 fully undone rather than added
        // on.
        Assert.Equal((1500m, 1500m), (note.CustomerBalanceAfter, await shop.BalanceAsync()));
        // Tea is 40 + 3 = 43 and sugar 15 + 1 = 16; the old note's 2 tea were taken back out
        // first.
        Assert.Equal((43m, 16m), (await shop.StockAsync(shop.Tea), await shop.StockAsync(shop.Sugar)));

        // The old note's entries are undone; the new one posts 500 off the customer and 330 of goods back at cost.
        Assert.All((await shop.BooksAsync(old.Id)).Values, v => Assert.Equal(0m, v));
        var books = await shop.BooksAsync(note.Id);
        Assert.Equal(0m, books.Values.Sum());
        // 330 is 3 × 60 + 150.
        Assert.Equal((500m, -500m, 330m), (books["4101099"], books["1103001"], books["1104001"]));
        // The invoice's PaidAmount holds only the new note's 500, not 200 + 500.
        Assert.Equal(500m, await shop.Db(db => db.SalesInvoices.Where(i => i.Id == invoice.Id).Select(i => i.PaidAmount).SingleAsync()));

        var listed = Assert.Single(Ok(await shop.Send(new GetCustomerCreditNotesQuery(shop.Customer))));
        Assert.Equal((old.DocumentNumber, 500m), (listed.DocumentNumber, listed.Amount));
        // The old Id no longer resolves once it has been replaced.
        Assert.Equal("Credit note not found.", (await shop.Send(new ReplaceCustomerCreditNoteCommand(old.Id, corrected))).Error);
    }

    [Fact]
    public async Task Held_credit_note_edit_waits_as_a_change_of_that_note()
    {
        await using var shop = await OpenAsync();
        // An amount-only note of 100, with no lines.
        var old = Ok(await shop.Send(new CreateCustomerCreditNoteCommand(shop.Customer, 100, Reason: "Short supply")));
        var options = Ok(await shop.Send(new GetCompanyOptionsQuery()));
        Ok(await shop.Send(new SaveCompanyOptionsCommand(options with { VoucherApprovalRules =
            [new(VoucherKind.Receipt, true, true, [new ApprovalLevel(0m, null)], "credit-note")] })));
        Ok(await shop.Send(new CreateUserCommand("boss", "Floor Manager", "boss@example.com", "Boss#2024", UserRole.Manager)));

        await shop.Host.SignInAsync("boss", "Boss#2024");
        // The refusal message names the old note's number, so the pending change is tied to that
        // note.
        Assert.StartsWith($"Sent for approval: Change {old.DocumentNumber}",
            (await shop.Send(new ReplaceCustomerCreditNoteCommand(old.Id, new CreateCustomerCreditNoteCommand(shop.Customer, 120, Reason: "Short supply")))).Error);
    }
}
