/*
 * Checks the sales analyses (by customer, product, salesperson, brand, item group and customer
 * group) and the line-level sales detail against two seeded invoices whose totals can be traced by
 * hand. After the first checks it gives pens a brand, ink an item group, and adds a branch
 * customer's invoice, so the later grouped reports must fold in that third invoice. A second test
 * checks that the by-customer analysis takes an invoice-level discount off before reporting net
 * sales and profit.
 */
using Lornelor.Application.Features.MasterData;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Products;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Reporting;
using Lornelor.Application.Features.Sales;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class SalesReportsTests
{
    [Fact]
    public async Task Sales_analyses_and_detail_total_the_invoices_behind_them()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        var a = await s.SellAsync(host, DateTime.Today);
        // Invoice a (10 pens, 2 ink) totals 200 and b (5 pens, 1 ink) totals 100; pens sell at 10
        // and ink at 50, giving the 150 and 150 split by product.
        var b = await s.SellAsync(host, DateTime.Today.AddDays(-1), penQty: 5, inkQty: 1);

        var byCustomer = (await host.SendAsync(new GetSalesByCustomerQuery())).Value.Single();
        Assert.Equal((2, 300m), (byCustomer.InvoiceCount, byCustomer.NetSales));
        // Cost is 3 ink × 30 = 90 plus 15 pens × 6 = 90, so 180, and gross profit is 300 − 180 =
        // 120.
        Assert.Equal((90m + 15 * 6m, 300m - 180m), (byCustomer.CostOfGoodsSold, byCustomer.GrossProfit));

        var byProduct = (await host.SendAsync(new GetSalesByProductQuery())).Value.OrderBy(r => r.ProductCode).ToList();
        Assert.Equal(new[] { ("INK", 3m, 150m, 90m), ("PEN", 15m, 150m, 90m) },
            byProduct.Select(r => (r.ProductCode, r.QuantitySold, r.Sales, r.Cost)));

        var detail = (await host.SendAsync(new GetSalesDetailQuery())).Value;
        // Each of the two invoices has a pen line and an ink line, so the detail holds four rows
        // whose quantity × rate sums back to 300.
        Assert.Equal(4, detail.Count);
        Assert.Equal(300m, detail.Sum(r => r.Quantity * r.Rate));
        // From today onward only invoice a's two lines remain, since b is dated yesterday.
        Assert.Equal(new[] { a.InvoiceNumber, a.InvoiceNumber },
            (await host.SendAsync(new GetSalesDetailQuery(FromDate: DateTime.Today))).Value.Select(r => r.InvoiceNumber));
        Assert.Equal(2, (await host.SendAsync(new GetSalesDetailQuery(ProductId: s.Pen))).Value.Count);

        Assert.Equal(300m, (await host.SendAsync(new GetSalesBySalespersonQuery())).Value.Sum(r => r.NetSales));
        // A start date of tomorrow leaves no invoices, so no customer row is returned.
        Assert.Empty((await host.SendAsync(new GetSalesByCustomerQuery(DateTime.Today.AddDays(1)))).Value);

        // Pens get a brand, ink an item group, and a branch of the customer buys 4 pens (40.00).
        var brand = GSeed.Ok(await host.SendAsync(new CreateBrandCommand("Dollar")));
        Assert.True((await host.SendAsync(new UpdateProductCommand(s.Pen, "PEN", null, "Blue Pen", null, null, brand, null, null, null, null, null, null, HsCode: "9608.1000"))).IsSuccess);
        GSeed.Ok(await host.SendAsync(new CreateItemGroupCommand("Stationery", false)));
        Assert.True((await host.SendAsync(new SetItemDetailsCommand(s.Ink, false, "", 0m, "Stationery"))).IsSuccess);
        // The branch is linked to the seeded customer through ParentCustomerId, which is what lets
        // the customer-group report roll it up under the main customer.
        var branch = GSeed.Ok(await host.SendAsync(new CreateCustomerCommand("C2", "Ali Stores Branch", ParentCustomerId: s.Customer)));
        GSeed.Ok(await host.SendAsync(new CreateFullSalesInvoiceCommand(branch, s.Warehouse, [new DocumentLineInput(s.Pen, 4, 10m)])));

        var byBrand = (await host.SendAsync(new GetSalesByBrandQuery(WarehouseId: s.Warehouse))).Value;
        // Pens now total 15 + 4 = 19 sold for 150 + 40 = 190 at cost 19 × 6 = 114; unbranded ink
        // keeps 3, 150 and 90.
        Assert.Equal(new[] { ("Dollar", 19m, 190m, 114m), ("(No brand)", 3m, 150m, 90m) }, byBrand.Select(r => (r.Brand, r.QuantitySold, r.Sales, r.Cost)));
        var byGroup = (await host.SendAsync(new GetSalesByItemGroupQuery())).Value;
        // Pens have no item group, so they land in the no-group row, while ink sits under the
        // group it was given by name.
        Assert.Equal(new[] { ("(No group)", 190m, 114m), ("Stationery", 150m, 90m) }, byGroup.Select(r => (r.ItemGroup, r.Sales, r.Cost)));
        var group = Assert.Single((await host.SendAsync(new GetSalesByCustomerGroupQuery())).Value);
        // One group for the main customer: 2 customers, 3 invoices, sales 300 + 40 = 340 and cost
        // 180 + 24 = 204.
        Assert.Equal((s.Customer, "C1", 2, 3, 340m, 204m), (group.MainCustomerId, group.Code, group.Customers, group.Invoices, group.Sales, group.Cost));
        // From tomorrow no invoice qualifies, so the group list is empty.
        Assert.Empty((await host.SendAsync(new GetSalesByCustomerGroupQuery(DateTime.Today.AddDays(1)))).Value);
    }

    [Fact]
    public async Task Sales_by_customer_takes_the_invoice_discount_off_as_the_other_analyses_do()
    {
        await using var shop = await D.SalesShop.OpenAsync();
        // The invoice is created with a 10% discount on the whole invoice.
        D.SalesShop.Ok(await shop.Send(shop.Invoice(discountPercent: 10)));
        var row = D.SalesShop.Ok(await shop.Send(new GetSalesByCustomerQuery())).Single();
        // The expected net sales and gross profit are the figures after the 10% discount is taken
        // off.
        Assert.Equal((1800m, 450m), (row.NetSales, row.GrossProfit));
    }
}
