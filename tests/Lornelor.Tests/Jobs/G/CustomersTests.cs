/*
 * Runs one customer through code assignment, duplicate refusal, reading, guarded editing, setting
 * an advance tax section, listing, the opening-balance journal and deletion. A blank code takes
 * the next number. A typed code is trimmed and upper-cased before the duplicate check. An update
 * carries the edit stamp it loaded, and a later update with that same stamp is refused. A second
 * delete of the same customer reports that it was not found.
 */
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Parties;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class CustomersTests
{
    [Fact]
    public async Task Customers_are_created_coded_edited_listed_and_deleted()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();

        // The business has no customers yet, so numbering starts at 0001.
        Assert.Equal("CUST-0001", (await host.SendAsync(new GetNextCustomerCodeQuery())).Value);
        // An empty code takes the next numbered code.
        var auto = await host.SendAsync(new CreateCustomerCommand("", "Ali Stores", Phone: "0300-1234567", CreditLimit: 5000m));
        // This code is stored as AB1, and the opening balance of 1,200 posts a journal.
        var typed = await host.SendAsync(new CreateCustomerCommand(" ab1 ", "Bilal Traders", OpeningBalance: 1200m));
        Assert.True(auto.IsSuccess && typed.IsSuccess, auto.Error + typed.Error);

        // A typed code is trimmed and upper-cased, so "AB1" again is a duplicate.
        var duplicate = await host.SendAsync(new CreateCustomerCommand("AB1", "Copy"));
        Assert.True(duplicate.IsFailure);
        Assert.Equal("Customer code already exists.", duplicate.Error);
        // Only the one auto-coded customer used the series. The typed AB1 and the refused
        // duplicate leave the next number at 0002.
        Assert.Equal("CUST-0002", (await host.SendAsync(new GetNextCustomerCodeQuery())).Value);

        var ali = (await host.SendAsync(new GetCustomerByIdQuery(auto.Value))).Value;
        Assert.Equal("CUST-0001", ali.Code);
        Assert.Equal(5000m, ali.CreditLimit);
        var bilal = (await host.SendAsync(new GetCustomerByIdQuery(typed.Value))).Value;
        Assert.Equal("AB1", bilal.Code);
        // The opening balance shows as the amount owed.
        Assert.Equal(1200m, bilal.OutstandingBalance);

        // An edit with the stamp loaded goes through; the old stamp after it is refused.
        var edit = await host.SendAsync(new UpdateCustomerCommand(ali.Id, ali.Code, "Ali General Stores", ali.Phone, "ali@example.com",
            "Main Bazar", null, "Punjab", null, 8000m, true, EditStamp: ali.EditStamp));
        Assert.True(edit.IsSuccess, edit.Error);
        // This update sends the stamp read before the successful edit, so it no longer matches.
        var stale = await host.SendAsync(new UpdateCustomerCommand(ali.Id, ali.Code, "Old", null, null, null, null, null, null, null, true,
            EditStamp: ali.EditStamp));
        Assert.True(stale.IsFailure);

        // The section is typed as "236h" and read back as "236H".
        Assert.True((await host.SendAsync(new SetCustomerAdvanceTaxCommand(ali.Id, "236h"))).IsSuccess);
        ali = (await host.SendAsync(new GetCustomerByIdQuery(ali.Id))).Value;
        Assert.Equal(("Ali General Stores", 8000m, "236H"), (ali.Name, ali.CreditLimit, ali.AdvanceTaxSection));

        var list = (await host.SendAsync(new GetCustomersQuery())).Value;
        Assert.Equal(new[] { "Ali General Stores", "Bilal Traders" }, list.Select(c => c.Name));
        Assert.Equal(("ali@example.com", 8000m), (list[0].Email, list[0].CreditLimit));

        // The opening balance posted a balanced journal against receivables.
        var journal = await host.WithScopeAsync(sp => sp.GetRequiredService<IApplicationDbContext>().JournalEntries
            .Include(e => e.Lines).SingleAsync(e => e.ReferenceId == bilal.Id));
        // The entry found by the customer's id has 1,200 on each side.
        Assert.Equal((1200m, 1200m), (journal.TotalDebit, journal.TotalCredit));

        Assert.True((await host.SendAsync(new DeleteCustomerCommand(ali.Id))).IsSuccess);
        // The customer was deleted just above, so a second delete finds nothing.
        Assert.Equal("Customer not found.", (await host.SendAsync(new DeleteCustomerCommand(ali.Id))).Error);
        Assert.Single((await host.SendAsync(new GetCustomersQuery())).Value);
    }
}
