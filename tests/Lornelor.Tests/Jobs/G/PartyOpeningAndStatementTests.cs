/*
 * Sets opening balances for a customer and a supplier and checks that they lead the party
 * statements. Changing a figure posts only the difference, so the statement shows each posting as
 * its own opening line before the later sales invoice.
 */
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Reporting;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class PartyOpeningAndStatementTests
{
    [Fact]
    public async Task Opening_balances_are_set_changed_and_lead_the_statements()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        var asOf = DateTime.Today.AddDays(-10);

        Assert.Equal("Enter the opening balance as a debit or a credit, not both.",
            (await host.SendAsync(new SetPartyOpeningBalanceCommand(PartyKind.Customer, s.Customer, asOf, 10m, 10m))).Error);
        // A debit comes back as a positive net.
        Assert.Equal(500m, (await host.SendAsync(new SetPartyOpeningBalanceCommand(PartyKind.Customer, s.Customer, asOf, 500m, 0m))).Value);
        // A changed figure posts only the difference (-200), so the net reads 300.
        Assert.Equal(300m, (await host.SendAsync(new SetPartyOpeningBalanceCommand(PartyKind.Customer, s.Customer, asOf, 300m, 0m))).Value);
        var opening = (await host.SendAsync(new GetPartyOpeningBalanceQuery(PartyKind.Customer, s.Customer))).Value;
        Assert.Equal((300m, asOf.Date), (opening.Net, opening.AsOf));
        // A supplier credit comes back as a negative net of -750.
        Assert.Equal(-750m, (await host.SendAsync(new SetPartyOpeningBalanceCommand(PartyKind.Supplier, s.Supplier, asOf, 0m, 750m))).Value);

        var invoice = await s.SellAsync(host, DateTime.Today);
        var statement = (await host.SendAsync(new GetCustomerStatementQuery(s.Customer))).Value;
        // There are two opening lines, 500 and the -200 difference, then the sale; balances run
        // 500, 300, and 300 plus the 200 invoice.
        Assert.Equal(new[] { "Opening balance", "Opening balance", "Sales Invoice" }, statement.Select(l => l.Description));
        Assert.Equal(new[] { 500m, 300m, 300m + invoice.TotalAmount }, statement.Select(l => l.Balance));
        Assert.Equal(invoice.InvoiceNumber, statement[^1].DocumentNumber);
        // Starting tomorrow, no line falls inside the range.
        Assert.Empty((await host.SendAsync(new GetCustomerStatementQuery(s.Customer, From: DateTime.Today.AddDays(1)))).Value);

        var supplierLines = (await host.SendAsync(new GetSupplierStatementQuery(s.Supplier))).Value;
        // The supplier statement shows the 750 credit as a balance of 750.
        Assert.Equal(("Opening balance", 750m, 750m), (supplierLines.Single().Description, supplierLines[0].Credit, supplierLines[0].Balance));

        var labels = (await host.SendAsync(new GetPartyLabelsQuery(Customers: true))).Value;
        // The seeded city appears as the label's Place.
        Assert.Equal(("Ali Stores", "Main Bazar", "Lahore"), (labels.Single().Name, labels[0].Address, labels[0].Place));
    }
}
