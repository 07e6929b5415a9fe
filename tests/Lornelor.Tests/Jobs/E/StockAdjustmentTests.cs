/*
 * Checks stock adjustments. Positive lines bring stock in at a given cost against 3101001, and
 * negative lines take it out at the warehouse average cost into 5101005. Each adjustment moves the
 * stock ledger on its own date. Taking out more than is on hand throws rather than returning a
 * failure, and leaves stock untouched. The second test shows a manager's adjustment held under a
 * zero-threshold document approval rule.
 */
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Inventory;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class StockAdjustmentTests
{
    [Fact]
    public async Task Adjustment_moves_stock_ledger_and_books_and_refuses_negative_stock()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);

        // Widgets come in at 10 × 4 and gadgets at 5 × 8, dated three days back. The returned
        // document number starts with "ADJ-".
        var up = Ok(await host.SendAsync(new PostStockAdjustmentCommand(shop.Main,
            [new AdjustmentLine(shop.Widget, 10m, 4m), new AdjustmentLine(shop.Gadget, 5m, 8m)], "Found in store", DateTime.Today.AddDays(-3))));
        Assert.StartsWith("ADJ-", up);
        // A negative line gives no cost and is valued at the current average.
        Ok(await host.SendAsync(new PostStockAdjustmentCommand(shop.Main, [new AdjustmentLine(shop.Widget, -3m)])));

        var stock = Ok(await host.SendAsync(new GetCurrentStockQuery(shop.Main)));
        // The current stock is listed in product-code order.
        Assert.Equal([("G-1", 5m), ("W-1", 7m)], stock.Select(s => (s.ProductCode, s.Quantity)));
        var ledger = Ok(await host.SendAsync(new GetStockLedgerQuery(ProductId: shop.Widget)));
        // Widget has two ledger rows: one in and one out.
        Assert.Equal(2, ledger.Count);
        Assert.Equal(DateTime.Today.AddDays(-3), ledger.Min(l => l.Date)); // the adjustment's own date
        // In at 10×4 + 5×8 = 80 against 3101001; out 3 at the average cost of 4 = 12 to 5101005.
        Assert.Equal(80m - 12m, await shop.Net("1104001"));
        Assert.Equal(-80m, await shop.Net("3101001"));
        Assert.Equal(12m, await shop.Net("5101005"));
        await shop.AssertBooksBalance();

        // Taking 8 out of 7 throws an exception instead of returning a failure.
        await Assert.ThrowsAsync<InsufficientStockException>(() =>
            host.SendAsync(new PostStockAdjustmentCommand(shop.Main, [new AdjustmentLine(shop.Widget, -8m)])));
        Assert.Equal(7m, await shop.OnHand(shop.Widget, shop.Main));
        // An adjustment with no lines is refused.
        Assert.Equal("Add at least one line.", (await host.SendAsync(new PostStockAdjustmentCommand(shop.Main, []))).Error);

        // 2 more at 5 make the average 38 / 9; one out is booked at 4.22, in whole paisa.
        Ok(await host.SendAsync(new PostStockAdjustmentCommand(shop.Main, [new AdjustmentLine(shop.Widget, 2m, 5m)])));
        Ok(await host.SendAsync(new PostStockAdjustmentCommand(shop.Main, [new AdjustmentLine(shop.Widget, -1m)])));
        // The earlier 12 plus 4.22 for the new one out gives 16.22.
        Assert.Equal(16.22m, await shop.Net("5101005"));
    }

    [Fact]
    public async Task A_new_adjustment_waits_under_its_document_rule()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        var options = Ok(await host.SendAsync(new GetCompanyOptionsQuery()));
        // With a threshold of 0, every stock-adjustment document from a user below administrator
        // is held.
        Ok(await host.SendAsync(new SaveCompanyOptionsCommand(options with { VoucherApprovalRules =
            [new(VoucherKind.Journal, true, false, [new(0m, [ApprovalRules.Administrators])], "stock-adjustment")] })));
        Assert.True((await host.SendAsync(new CreateUserCommand("boss", "Floor Manager", "boss@example.com", "Boss#2024", UserRole.Manager))).IsSuccess);

        await host.SignInAsync("boss", "Boss#2024");
        var held = await host.SendAsync(new PostStockAdjustmentCommand(shop.Main, [new AdjustmentLine(shop.Widget, 10m, 4m)]));
        Assert.True(DocumentApprovalMessages.IsHeld(held.Error), held.Error);
        // The held adjustment moves no stock.
        Assert.Equal(0m, await shop.OnHand(shop.Widget, shop.Main));
    }
}
