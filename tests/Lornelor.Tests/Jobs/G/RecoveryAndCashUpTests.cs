using Lornelor.Application.Features.Distribution;
using Lornelor.Application.Features.Payroll;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Enums;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class RecoveryAndCashUpTests
{
    [Fact]
    public async Task Recovery_sheet_lists_what_is_owed_and_cash_up_totals_what_was_collected()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        var salesman = GSeed.Ok(await host.SendAsync(new CreateEmployeeCommand("E1", "Nadeem", "Salesman", 30000m)));
        var route = GSeed.Ok(await host.SendAsync(new SaveSalesRouteCommand(null, "R1", "North", null, null, salesman)));
        Assert.Equal(1, (await host.SendAsync(new SaveShopDistributionCommand([new ShopDistributionInput(s.Customer, route, null, 30)]))).Value);
        var fresh = await s.SellAsync(host, DateTime.Today);
        var old = await s.SellAsync(host, DateTime.Today.AddDays(-45), 5, 1);
        Assert.True((await host.SendAsync(new CreateCustomerReceiptCommand(s.Customer, 40m, old.Id, Date: DateTime.Today.AddDays(-1)))).IsSuccess);
        Assert.True((await host.SendAsync(new CreateCustomerReceiptCommand(s.Customer, 25m, old.Id, Date: DateTime.Today))).IsSuccess);
        var bank = await host.SendAsync(new CreateCustomerReceiptCommand(s.Customer, 30m, fresh.Id, Date: DateTime.Today, PaymentMode: InvoicePaymentMode.Bank));
        Assert.True(bank.IsSuccess, bank.Error);

        Assert.Equal("Choose a route or a salesman.", (await host.SendAsync(new GetRecoverySheetQuery(DateTime.Today))).Error);
        var sheet = (await host.SendAsync(new GetRecoverySheetQuery(DateTime.Today, RouteId: route))).Value;
        Assert.Equal(new[] { (old.InvoiceNumber, 35m, true), (fresh.InvoiceNumber, 170m, false) },
            sheet.OrderBy(l => l.InvoiceDate).Select(l => (l.InvoiceNumber, l.Balance, l.Overdue)));
        Assert.Equal(2, (await host.SendAsync(new GetRecoverySheetQuery(DateTime.Today, SalesmanId: salesman))).Value.Count);
        Assert.Equal(old.Id, (await host.SendAsync(new GetRecoverySheetQuery(DateTime.Today, route, OverdueOnly: true))).Value.Single().InvoiceId);

        var cash = (await host.SendAsync(new GetCashUpQuery(DateTime.Today))).Value.Single();
        Assert.Equal((40m, 25m, 30m, 2), (cash.Opening, cash.CashCollected, cash.BankCollected, cash.Receipts));
        Assert.Equal(65m, cash.Closing);
        Assert.Empty((await host.SendAsync(new GetCashUpQuery(DateTime.Today.AddDays(-2)))).Value);
    }

    [Fact]
    public async Task Cash_up_counts_only_the_cash_part_of_a_cashiers_split_till_sale()
    {
        await using var shop = await Lornelor.Tests.Jobs.D.SalesShop.OpenAsync();
        await shop.Send(new Lornelor.Application.Features.Auth.Commands.CreateUserCommand("sana", "Sana Malik", "sana@example.com", "Secret#2024", UserRole.Cashier));
        await shop.Host.SignInAsync("sana", "Secret#2024");
        // 354 with tax: card 100, wallet 50, cash 204.
        await shop.Send(new Lornelor.Application.Features.Pos.ProcessPosSaleCommand(shop.Warehouse, [new(shop.Tea, 3, 100)], 204,
            PosPaymentMethod.Cash, CardPaid: 100, WalletPaid: 50));
        await shop.Host.SignInAsync("owner@example.com", "Secret#2024");
        Assert.Equal(204m, (await shop.Send(new GetCashUpQuery(DateTime.Today))).Value.Single().CashSales);
    }
}
