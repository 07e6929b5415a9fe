/*
 * Runs collector accounting through the shop's Send calls. Cash that a salesman or cashier takes
 * in is held as owed against that user until it is remitted, and it shows on a per-collector
 * statement. A third test checks the commission settings rules and the commission statement, which
 * is worked from posted invoices, returns and receipts. Each test opens its own shop and disposes
 * it at the end.
 */
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Pos;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Returns;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Enums;
using Xunit;
using static Lornelor.Tests.Jobs.D.SalesShop;

namespace Lornelor.Tests.Jobs.D;

public class CollectorsTests
{
    [Fact]
    public async Task Salesmans_cash_receipts_are_owed_until_remitted_and_show_on_the_statement()
    {
        await using var shop = await OpenAsync();
        // Creating a Salesman user returns its id, which is then used as the collector on the
        // receipt and for the balance lookups.
        var salesman = Ok(await shop.Send(new CreateUserCommand(null, "Bilal Khan", "bilal@example.com", "Secret#2024", UserRole.Salesman)));
        // The picker lists the caller first, then supervisors and managers.
        Assert.EndsWith("(You)", Ok(await shop.Send(new GetCollectorsQuery()))[0].Display);
        var invoice = Ok(await shop.Send(shop.Invoice()));

        // Naming a collector sends the debit to 1103002, not to the 1101001 cash account that the
        // receipt test without a collector debits.
        var receipt = Ok(await shop.Send(new CreateCustomerReceiptCommand(shop.Customer, 800, invoice.Id, CollectedByUserId: salesman)));
        Assert.Equal(("1103002", salesman), (receipt.DebitAccount, receipt.CollectedByUserId));
        Assert.Equal(800m, Ok(await shop.Send(new GetCollectorBalancesQuery())).Single(b => b.UserId == salesman).AmountOwed);

        // 900 is more than the 800 owed, so the remittance is refused.
        Assert.StartsWith("Amount exceeds collector balance owed", (await shop.Send(new CreateCollectorRemittanceCommand(salesman, 900))).Error);
        var remitted = Ok(await shop.Send(new CreateCollectorRemittanceCommand(salesman, 500, Reference: "Evening cash")));
        // 800 owed less the 500 remitted leaves 300.
        Assert.Equal(300m, remitted.CollectorBalanceAfter);
        // The remittance journal balances: its signed amounts sum to zero.
        Assert.Equal(0m, (await shop.BooksAsync(remitted.RemittanceId)).Values.Sum());

        var statement = Ok(await shop.Send(new GetCollectorStatementQuery(salesman)));
        Assert.Equal(300m, statement.AmountOwed);
        // The receipt adds an 800 debit and the remittance line has a 0 debit, so the running
        // balance ends at 300.
        Assert.Equal([800m, 0m], statement.Lines.Select(l => l.Debit));
        Assert.Equal(300m, statement.Lines[^1].Balance);
    }

    [Fact]
    public async Task Cashiers_till_cash_of_a_split_sale_is_owed_and_on_the_statement()
    {
        await using var shop = await OpenAsync();
        var cashier = Ok(await shop.Send(new CreateUserCommand("sana", "Sana Malik", "sana@example.com", "Secret#2024", UserRole.Cashier)));
        // The POS sale is made while signed in as the cashier, so its till cash is owed by her.
        await shop.Host.SignInAsync("sana", "Secret#2024");
        // 354 with tax: card 100, wallet 50, cash 204.
        Ok(await shop.Send(new ProcessPosSaleCommand(shop.Warehouse, [new DocumentLineInput(shop.Tea, 3, 100)], 204,
            PosPaymentMethod.Card, CardPaid: 100, WalletPaid: 50)));
        // Signs back in as the owner before reading the balances.
        await shop.Host.SignInAsync("owner@example.com", "Secret#2024");

        // Only the cash part, 204, is owed by the cashier; the card 100 and wallet 50 are not.
        Assert.Equal(204m, Ok(await shop.Send(new GetCollectorBalancesQuery())).Single(b => b.UserId == cashier).AmountOwed);
        Assert.Equal([204m], Ok(await shop.Send(new GetCollectorStatementQuery(cashier))).Lines.Select(l => l.Debit));
    }

    [Fact]
    public async Task Commission_statement_is_worked_from_posted_sales_less_returns()
    {
        await using var shop = await OpenAsync();
        var agent = Guid.NewGuid();
        // A 120 percent rule is refused with the range message, and nothing is saved.
        Assert.Equal("Commission is 0 to 100 percent.", (await shop.Send(new SaveCommissionSettingsCommand(new SalesCommissionOptions
        {
            Salesmen = [new SalesmanRule(agent, "Agent Ahmed", 120, false)], CustomerSalesman = [],
        }))).Error);
        // Mapping the customer to the agent makes that customer's sales count toward his
        // commission.
        Ok(await shop.Send(new SaveCommissionSettingsCommand(new SalesCommissionOptions
        {
            Salesmen = [new SalesmanRule(agent, "Agent Ahmed", 5, false)], CustomerSalesman = new() { [shop.Customer] = agent },
        })));
        Assert.Equal(5m, Assert.Single(Ok(await shop.Send(new GetCommissionSettingsQuery())).Salesmen).Percent);

        var invoice = Ok(await shop.Send(shop.Invoice()));
        // This second invoice stays a draft, and the 2000 sales figure below shows that it is not
        // counted.
        Ok(await shop.Send(shop.Invoice(draft: true)));
        // Returning 4 tea boxes at 100 gives the 400 in returns.
        Ok(await shop.Send(new CreateSalesReturnCommand(invoice.Id, [new(shop.Tea, 4)])));
        Ok(await shop.Send(new CreateCustomerReceiptCommand(shop.Customer, 500, invoice.Id)));

        var line = Assert.Single(Ok(await shop.Send(new GetCommissionStatementQuery(DateTime.Today))));
        Assert.Equal((1, 2000m, 400m, 500m), (line.Customers, line.Sales, line.Returns, line.Collections));
        // 5% of (2000 sales − 400 returns) = 80; the 500 collected is reported but does not enter
        // the figure.
        Assert.Equal(80m, line.Commission);
        // An unknown payroll run id is refused before any lines are looked at.
        Assert.Equal("Payroll run not found.", (await shop.Send(new ApplyCommissionToPayrollCommand(Guid.NewGuid(), []))).Error);
    }
}
