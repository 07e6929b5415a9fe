/*
 * Covers opening stock in two tests. The first posts stock, lists it, edits a row and deletes a
 * row, checking quantities, average cost and both sides of the posting after each step. The second
 * shows that under a document approval rule a manager's posting is held, and that the amount
 * judged against the rule ignores a negative row.
 */
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Inventory;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class OpeningStockTests
{
    [Fact]
    public async Task Opening_stock_posts_lists_edits_and_deletes()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);

        // The zero-quantity gadget line adds nothing. The total is 10×2.5 + 4×5, which is 25 + 20
        // = 45.
        Ok(await host.SendAsync(new PostOpeningStockCommand(shop.Main,
            [new OpeningStockLine(shop.Widget, 10m, 2.5m), new OpeningStockLine(shop.Gadget, 4m, 5m), new OpeningStockLine(shop.Gadget, 0m, 9m)])));
        Assert.Equal(45m, await shop.Net("1104001"));
        // The credit side goes to 3101005, so the two sides net to zero.
        Assert.Equal(-45m, await shop.Net("3101005"));

        var rows = Ok(await host.SendAsync(new GetOpeningStockQuery(shop.Main)));
        // Only two rows are listed; the zero-quantity line does not appear as a row.
        Assert.Equal(2, rows.Count);
        var widget = rows.Single(r => r.ProductId == shop.Widget);
        Assert.Equal((25m, "3101005"), (widget.Value, widget.CreditAccountCode));

        // The widget row becomes 12 at 3, which is 36. Inventory then reads 45 − 25 + 36 = 56.
        Ok(await host.SendAsync(new EditOpeningStockCommand(widget.Id, widget.Date, 12m, 3m)));
        Assert.Equal(12m, await shop.OnHand(shop.Widget, shop.Main));
        Assert.Equal(56m, await shop.Net("1104001"));
        // After the edit the warehouse average cost is the edited unit cost of 3.
        Assert.Equal(3m, await shop.Read(db => db.ProductStocks.Where(s => s.ProductId == shop.Widget && s.WarehouseId == shop.Main).Select(s => s.AverageCost).FirstAsync()));

        var gadget = rows.Single(r => r.ProductId == shop.Gadget);
        Ok(await host.SendAsync(new DeleteOpeningStockCommand(gadget.Id)));
        Assert.Equal(0m, await shop.OnHand(shop.Gadget, shop.Main));
        // Removing the gadget's 20 leaves 56 − 20 = 36.
        Assert.Equal(36m, await shop.Net("1104001"));
        await shop.AssertBooksBalance();
        Assert.Single(Ok(await host.SendAsync(new GetOpeningStockQuery(shop.Main))));

        // Deleting the same row a second time fails.
        Assert.True((await host.SendAsync(new DeleteOpeningStockCommand(gadget.Id))).IsFailure);
        // Naming inventory itself as the credit account is refused.
        var toStock = await host.SendAsync(new PostOpeningStockCommand(shop.Main, [new OpeningStockLine(shop.Widget, 1m, 1m)], CreditAccountCode: "1104001"));
        Assert.StartsWith("Opening stock already goes into Inventory.", toStock.Error);
    }

    [Fact]
    public async Task A_skipped_minus_row_does_not_lower_the_amount_approval_is_judged_on()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        var options = Ok(await host.SendAsync(new GetCompanyOptionsQuery()));
        Ok(await host.SendAsync(new SaveCompanyOptionsCommand(options with { VoucherApprovalRules =
            [new(VoucherKind.Journal, true, false, [new(1000m, [ApprovalRules.Administrators])], "opening-stock")] })));
        Assert.True((await host.SendAsync(new CreateUserCommand("boss", "Floor Manager", "boss@example.com", "Boss#2024", UserRole.Manager))).IsSuccess);

        // 500 widgets at 4 (2,000) go in; the minus row is skipped at posting.
        await host.SignInAsync("boss", "Boss#2024");
        var held = await host.SendAsync(new PostOpeningStockCommand(shop.Main,
            [new OpeningStockLine(shop.Widget, 500m, 4m), new OpeningStockLine(shop.Gadget, -500m, 4m)]));
        // The posting is held. Had the −500 × 4 row been netted against the 2,000 row, the total
        // would be 0, below the threshold. Nothing is posted, so widgets stay at 0.
        Assert.True(DocumentApprovalMessages.IsHeld(held.Error), held.Error);
        Assert.Equal(0m, await shop.OnHand(shop.Widget, shop.Main));
    }
}
