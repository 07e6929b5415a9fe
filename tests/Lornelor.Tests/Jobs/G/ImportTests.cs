/*
 * Drives the sheet import: a check query that classes each row as ready, skipped or in error, a
 * run command that adds the rows, a background job polled until it finishes, and the pick lists
 * that sheets are matched against. Sheets are built in memory by Sheet and sent like any other
 * request. Each test starts from GSeed's data, which is why an existing customer code is skipped
 * and the lists hold the seeded names.
 */
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Import;
using Lornelor.Application.Features.MasterData;
using Lornelor.Application.Features.Parties;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class ImportTests
{
    /// <summary>
    /// Data rows are numbered from 2, leaving row 1 for the header, so the third data row is row 4.
    /// </summary>
    static ImportSheet Sheet(string[] headers, params string[][] rows) =>
        new(headers, rows.Select((r, i) => new ImportSheetRow(i + 2, r)).ToList());

    [Fact]
    public async Task Customer_and_product_sheets_are_checked_then_imported()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        Assert.True((await host.SendAsync(new GetMasterImportListsQuery())).IsSuccess);

        var customers = Sheet(["Code", "Customer Name", "Phone", "City", "Opening Balance"],
            ["C1", "Ali Stores", "", "", ""],                       // already in LORNELOR: skipped
            ["", "Usman Traders", "0300 1111111", "Multan", "2500"],
            ["C9", "", "", "", ""]);                                // no name: a problem on its row
        // With ExistingRecords.Skip, the C1 row matches the seeded customer and is skipped, Usman
        // is ready, and the row with no name is the one error.
        var check = (await host.SendAsync(new CheckImportQuery(ImportKind.Customers, customers, ExistingRecords.Skip))).Value;
        Assert.Equal((1, 1, 1), (check.Ready, check.Skipped, check.Errors));
        Assert.Equal(4, check.Rows.Single(r => r.Status == ImportRowStatus.Error).RowNumber);

        // The run adds only the ready row; the skipped row and the error row change nothing.
        var run = (await host.SendAsync(new RunImportCommand(ImportKind.Customers, customers, ExistingRecords.Skip, DateTime.Today))).Value;
        Assert.Equal((1, 0), (run.Added, run.Updated));
        // The import numbers a new party after those already there (one customer: CUST-0002).
        var usman = (await host.SendAsync(new GetCustomersQuery())).Value.Single(c => c.Name == "Usman Traders");
        // The opening balance column becomes both the outstanding balance and the party's opening
        // net.
        Assert.Equal(("CUST-0002", 2500m), (usman.Code, usman.OutstandingBalance));
        Assert.Equal(2500m, (await host.SendAsync(new GetPartyOpeningBalanceQuery(PartyKind.Customer, usman.Id))).Value.Net);

        var products = Sheet(["Item Code", "Item Name", "Sale Price", "Cost Price", "Opening Qty", "HS Code"],
            ["CLIP", "Paper Clip", "2", "1", "500", "8305.9000"],
            ["GLUE", "Glue Stick", "40", "25", "12", "3506.1000"]);
        var added = (await host.SendAsync(new RunImportCommand(ImportKind.Products, products, ExistingRecords.Skip, DateTime.Today))).Value;
        Assert.Equal(2, added.Added);
        var stock = await host.WithScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<IApplicationDbContext>();
            // Joins each product to its stock rows and orders by code, so CLIP's 500 comes before
            // GLUE's 12.
            return await (from p in db.Products join ps in db.ProductStocks on p.Id equals ps.ProductId
                          where p.Code == "CLIP" || p.Code == "GLUE" orderby p.Code select ps.Quantity).ToListAsync();
        });
        Assert.Equal(new[] { 500m, 12m }, stock);
        // The same file again: both are already there, so nothing is added.
        var again = (await host.SendAsync(new RunImportCommand(ImportKind.Products, products, ExistingRecords.Skip, DateTime.Today))).Value;
        Assert.Equal((0, 2), (again.Added, again.Skipped));

        // The background job runs the same import and reports its status.
        var suppliers = Sheet(["Name", "City"], ["Best Supplies", "Karachi"], ["Fresh Dairy", "Lahore"]);
        // The job returns an id at once, and GetImportJobQuery reads its status back.
        var job = await host.SendAsync(new StartImportJobCommand(ImportKind.Suppliers, suppliers, ExistingRecords.Skip, DateTime.Today));
        Assert.True(job.IsSuccess, job.Error);
        ImportJobStatus status;
        var waited = 0;
        // Polls every 200 ms for at most 100 rounds, about 20 seconds, so a stuck job ends the
        // loop instead of hanging the test.
        do { await Task.Delay(200); status = (await host.SendAsync(new GetImportJobQuery(job.Value))).Value; }
        while (status.Running && ++waited < 100);
        // A missing result maps to -1, so the assertion fails instead of throwing on null.
        Assert.Equal((false, 2), (status.Running, status.Result?.Added ?? -1));
        // One seeded supplier plus the two imported.
        Assert.Equal(3, (await host.SendAsync(new GetSuppliersQuery())).Value.Count);
    }

    [Fact]
    public async Task Pick_lists_name_what_the_sheets_can_match()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        GSeed.Ok(await host.SendAsync(new CreateWarehouseCommand("Branch Store", "BS")));

        // Only the seeded names appear; the Branch Store warehouse adds no customer or product.
        var picks = GSeed.Ok(await host.SendAsync(new GetImportPickListsQuery()));
        Assert.Equal(["Ali Stores"], picks.Customers);
        Assert.Equal(["Blue Pen", "Ink Bottle"], picks.Products);
        Assert.NotEmpty(picks.Units);
        Assert.Equal(("9608.1000", 10m), picks.ProductInfo.Where(p => p.Name == "Blue Pen").Select(p => (p.HsCode, p.SalePrice)).Single());
        // A newly created customer reads "Unknown" here.
        Assert.Equal(("Ali Stores", "Unknown"), picks.CustomerInfo.Select(c => (c.Name, c.SalesTaxAtl)).Single());
        Assert.Null(picks.CheckedWithFbrOn);

        // Voucher sheets: postable accounts in code order, cash and bank marked; customers, then suppliers.
        var vouchers = GSeed.Ok(await host.SendAsync(new GetVoucherImportListsQuery()));
        Assert.Equal([("C1", true), ("S1", false)], vouchers.Parties.Select(p => (p.Code, p.IsCustomer)));
        // Compared against an ordinal sort of the same codes, so the list must already be in code
        // order.
        Assert.Equal(vouchers.Accounts.Select(a => a.Code).Order(StringComparer.Ordinal), vouchers.Accounts.Select(a => a.Code));
        Assert.DoesNotContain(vouchers.Accounts, a => a.Code == "1101");
        Assert.Equal((true, true, false), (vouchers.Accounts.Single(a => a.Code == "1101001").IsCashOrBank,
            vouchers.Accounts.Single(a => a.Code == "1102001").IsCashOrBank, vouchers.Accounts.Single(a => a.Code == "6101002").IsCashOrBank));

        // Purchase sheets: suppliers and items by name, warehouses oldest first.
        var purchase = GSeed.Ok(await host.SendAsync(new GetPurchaseImportListsQuery()));
        Assert.Equal(["Karachi Mills"], purchase.Suppliers);
        Assert.Equal(["Blue Pen", "Ink Bottle"], purchase.Products);
        // Warehouses run oldest first, so the one created in this test comes last, after the
        // sign-up warehouse.
        Assert.Equal("Branch Store", purchase.Warehouses[^1]);
        Assert.Equal(2, purchase.Warehouses.Count);
    }
}
