/*
 * Checks blocking and code tidying. Blocking is switched on in the company options first. A
 * blocked customer, and then a blocked item, makes a new sales invoice fail with a message that
 * names it. Unblocking lets invoices through again, and blocking an unknown supplier reports that
 * it was not found. A customer code and a supplier code that only repeat the name are previewed
 * upper-cased beside their numbered replacements. They are then applied, after which a further
 * preview lists nothing.
 */
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class BlockAndTidyCodesTests
{
    [Fact]
    public async Task Blocked_parties_and_items_take_no_new_documents_and_name_codes_are_tidied()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        // Blocking works once it is switched on in the company's settings.
        var options = (await host.SendAsync(new GetCompanyOptionsQuery())).Value;
        // The `with` copies keep every other option and feature as it was and change only
        // Blocking.
        Assert.True((await host.SendAsync(new SaveCompanyOptionsCommand(options with { Features = options.Features with { Blocking = true } }))).IsSuccess);

        Assert.True((await host.SendAsync(new SetBlockedCommand(BlockKind.Customer, s.Customer, true))).IsSuccess);
        Assert.True((await host.SendAsync(new GetCustomersQuery())).Value.Single().IsBlocked);
        var refused = await host.SendAsync(new CreateFullSalesInvoiceCommand(s.Customer, s.Warehouse, [new DocumentLineInput(s.Pen, 1, 10m)], InvoiceDate: DateTime.Today));
        Assert.Equal("Ali Stores is blocked, so nothing new can be entered for them. Unblock them on Customers first.", refused.Error);
        // The customer is unblocked before the item is blocked, so the next refusal can only come
        // from the item.
        Assert.True((await host.SendAsync(new SetBlockedCommand(BlockKind.Customer, s.Customer, false))).IsSuccess);
        Assert.True((await host.SendAsync(new SetBlockedCommand(BlockKind.Item, s.Ink, true))).IsSuccess);
        Assert.Equal("Ink Bottle is blocked, so it can't go on new entries. Unblock it on Items first.",
            (await host.SendAsync(new CreateFullSalesInvoiceCommand(s.Customer, s.Warehouse, [new DocumentLineInput(s.Ink, 1, 50m)], InvoiceDate: DateTime.Today))).Error);
        // The pen invoice goes through because only the ink is blocked now.
        Assert.True((await host.SendAsync(new CreateFullSalesInvoiceCommand(s.Customer, s.Warehouse, [new DocumentLineInput(s.Pen, 1, 10m)], InvoiceDate: DateTime.Today))).IsSuccess);
        Assert.Equal("Supplier not found.", (await host.SendAsync(new SetBlockedCommand(BlockKind.Supplier, Guid.NewGuid(), true))).Error);

        // Codes that only repeat the name are listed, then replaced by numbered ones.
        var named = GSeed.Ok(await host.SendAsync(new CreateCustomerCommand("Zahid", "Zahid")));
        GSeed.Ok(await host.SendAsync(new CreateSupplierCommand("metro", "Metro")));
        // With Apply false, changes are only listed; the stored code stays ZAHID until the apply
        // run.
        var preview = (await host.SendAsync(new TidyCodesCommand(true, true, false, Apply: false))).Value;
        // The supplier was entered as "metro" but is listed as METRO. Each kind gets its own
        // numbered series, so CUST-0001 and SUP-0001 come from separate counts.
        Assert.Equal(new[] { ("Customer", "ZAHID", "CUST-0001"), ("Supplier", "METRO", "SUP-0001") }, preview.Select(r => (r.Kind, r.OldCode, r.NewCode)));
        Assert.Equal("ZAHID", (await host.SendAsync(new GetCustomerByIdQuery(named))).Value.Code);
        // Applying returns one row for each code changed, here two.
        Assert.Equal(2, (await host.SendAsync(new TidyCodesCommand(true, true, false, Apply: true))).Value.Count);
        Assert.Equal("CUST-0001", (await host.SendAsync(new GetCustomerByIdQuery(named))).Value.Code);
        // Once both codes are numbered, this preview, with the third flag on as well, has nothing
        // to change.
        Assert.Empty((await host.SendAsync(new TidyCodesCommand(true, true, true, Apply: false))).Value);
    }
}
