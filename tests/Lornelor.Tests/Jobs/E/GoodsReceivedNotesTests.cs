/*
 * Tests goods received notes. A GRN brings stock in against 2101005, and a bill on it clears that
 * balance and sends price differences to 5101005 without adding stock. A billed GRN can't be
 * billed again or cancelled until its bill is cancelled. Replacing a GRN cancels the old note
 * under a renamed number and lets the new note keep the number. One test checks that a GRN
 * approval rule doesn't hold up a manager's replacement.
 */
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Purchases;
using Lornelor.Domain.Enums;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class GoodsReceivedNotesTests
{
    [Fact]
    public async Task Grn_raises_stock_is_billed_once_and_cancels_after_its_bill()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);

        // Goods of 10 × 5 + 2 × 30 = 110 are debited to 1104001 and credited to 2101005.
        var grn = Ok(await host.SendAsync(new CreateGrnCommand(shop.Supplier, shop.Main,
            [new DocumentLineInput(shop.Widget, 10m, 5m), new DocumentLineInput(shop.Gadget, 2m, 30m)])));
        Assert.Equal(10m, await shop.OnHand(shop.Widget, shop.Main));
        Assert.Equal(110m, await shop.Net("1104001"));
        Assert.Equal(-110m, await shop.Net("2101005"));
        // The unbilled list holds this GRN with both of its lines.
        var unbilled = Assert.Single(Ok(await host.SendAsync(new GetUnbilledGrnsQuery(shop.Supplier))));
        Assert.Equal(grn.DocumentNumber, unbilled.DocumentNumber);
        Assert.Equal(2, unbilled.Lines.Count);

        // Billed at 6 instead of 5: the difference goes to 5101005 and no new stock comes in.
        var bill = Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier,
            [new DocumentLineInput(shop.Widget, 10m, 6m), new DocumentLineInput(shop.Gadget, 2m, 30m)], GrnId: grn.Id)));
        // Stock stays at 10 because the bill adds no goods of its own.
        Assert.Equal(10m, await shop.OnHand(shop.Widget, shop.Main));
        // The widget difference is 10 × (6 − 5) = 10.
        Assert.Equal(10m, await shop.Net("5101005"));
        // The bill clears the 110 that the GRN put on 2101005.
        Assert.Equal(0m, await shop.Net("2101005"));
        Assert.Empty(Ok(await host.SendAsync(new GetUnbilledGrnsQuery(shop.Supplier))));
        // Once billed in full, even a one-unit bill against the GRN is refused.
        var again = await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier, [new DocumentLineInput(shop.Widget, 1m, 6m)], GrnId: grn.Id));
        Assert.EndsWith("is already billed in full.", again.Error);

        // The GRN can't be cancelled while its bill stands.
        Assert.StartsWith("Purchase invoice", (await host.SendAsync(new CancelGrnCommand(grn.Id))).Error);
        // The bill is cancelled first, then the GRN.
        Ok(await host.SendAsync(new CancelPurchaseInvoiceCommand(bill.Id, "Wrong price")));
        Ok(await host.SendAsync(new CancelGrnCommand(grn.Id, "Returned")));
        // With both cancelled, stock, inventory and the supplier account are all back at zero.
        Assert.Equal(0m, await shop.OnHand(shop.Widget, shop.Main));
        Assert.Equal(0m, await shop.Net("1104001"));
        Assert.Equal(0m, await shop.Net("2101001"));
        await shop.AssertBooksBalance();
        var doc = Ok(await host.SendAsync(new GetPurchaseDocumentQuery(grn.Id, IsGrn: true)));
        Assert.Equal(DocumentStatus.Cancelled, doc.Status);
    }

    [Fact]
    public async Task A_grn_rule_for_new_notes_only_lets_a_manager_edit_one_straight_away()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        var options = Ok(await host.SendAsync(new GetCompanyOptionsQuery()));
        // Adds one voucher approval rule scoped to "grn" and keeps every other option as it was.
        Ok(await host.SendAsync(new SaveCompanyOptionsCommand(options with { VoucherApprovalRules =
            [new(VoucherKind.Receipt, true, false, [new(100m, null)], "grn")] })));
        // The note is made by the signed-up user before the manager exists.
        var grn = Ok(await host.SendAsync(new CreateGrnCommand(shop.Supplier, shop.Main, [new DocumentLineInput(shop.Widget, 10m, 5m)])));
        Ok(await host.SendAsync(new CreateUserCommand("mona", "Mona Manager", "mona@example.com", "Start#2024", UserRole.Manager)));
        // Signing in makes the manager the caller for the requests that follow.
        await host.SignInAsync("mona", "Start#2024");
        // The replacement goes through at once, and stock is 30 rather than 40 because the old
        // note's 10 is reversed.
        Ok(await host.SendAsync(new ReplaceGrnCommand(grn.Id, new CreateGrnCommand(shop.Supplier, shop.Main, [new DocumentLineInput(shop.Widget, 30m, 5m)]))));
        Assert.Equal(30m, await shop.OnHand(shop.Widget, shop.Main));
    }

    [Fact]
    public async Task Replacing_a_grn_keeps_its_number_and_moves_stock_and_books_to_the_new_figures()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        var grn = Ok(await host.SendAsync(new CreateGrnCommand(shop.Supplier, shop.Main,
            [new DocumentLineInput(shop.Widget, 10m, 5m), new DocumentLineInput(shop.Gadget, 2m, 30m)])));
        // A replacement with no lines is rejected, as is one for an unknown GRN id.
        Assert.Equal("Add a product line.", (await host.SendAsync(new ReplaceGrnCommand(grn.Id, new CreateGrnCommand(shop.Supplier, shop.Main, [])))).Error);
        Assert.Equal("Goods received note not found.", (await host.SendAsync(new ReplaceGrnCommand(Guid.NewGuid(),
            new CreateGrnCommand(shop.Supplier, shop.Main, [new DocumentLineInput(shop.Widget, 1m, 5m)])))).Error);
        // The failed attempts left stock untouched.
        Assert.Equal(10m, await shop.OnHand(shop.Widget, shop.Main));

        // Received again into the branch, at other quantities and a new widget price.
        var edited = Ok(await host.SendAsync(new ReplaceGrnCommand(grn.Id, new CreateGrnCommand(shop.Supplier, shop.Branch,
            [new DocumentLineInput(shop.Widget, 4m, 6m), new DocumentLineInput(shop.Gadget, 3m, 30m)]))));
        // The new note keeps the old document number but gets a new id.
        Assert.Equal(grn.DocumentNumber, edited.DocumentNumber);
        Assert.NotEqual(grn.Id, edited.Id);
        // All stock moves from the main warehouse to the branch.
        Assert.Equal((0m, 0m, 4m, 3m), (await shop.OnHand(shop.Widget, shop.Main), await shop.OnHand(shop.Gadget, shop.Main),
            await shop.OnHand(shop.Widget, shop.Branch), await shop.OnHand(shop.Gadget, shop.Branch)));
        // The new value is 4 × 6 + 3 × 30 = 114.
        Assert.Equal((114m, -114m), (await shop.Net("1104001"), await shop.Net("2101005")));
        await shop.AssertBooksBalance();
        var old = Ok(await host.SendAsync(new GetPurchaseDocumentQuery(grn.Id, IsGrn: true)));
        // The old note is cancelled and renamed with the suffix " (edited 1)".
        Assert.Equal((DocumentStatus.Cancelled, grn.DocumentNumber + " (edited 1)"), (old.Status, old.DocumentNumber));
        // Only the new note is waiting to be billed.
        var unbilled = Assert.Single(Ok(await host.SendAsync(new GetUnbilledGrnsQuery(shop.Supplier))));
        Assert.Equal(grn.DocumentNumber, unbilled.DocumentNumber);
    }
}
