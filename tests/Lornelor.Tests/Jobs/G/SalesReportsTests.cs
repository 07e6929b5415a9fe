using Lornelor.Application.Features.Reporting;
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
        var b = await s.SellAsync(host, DateTime.Today.AddDays(-1), penQty: 5, inkQty: 1);

        var byCustomer = (await host.SendAsync(new GetSalesByCustomerQuery())).Value.Single();
        Assert.Equal((2, 300m), (byCustomer.InvoiceCount, byCustomer.NetSales));
        Assert.Equal((90m + 15 * 6m, 300m - 180m), (byCustomer.CostOfGoodsSold, byCustomer.GrossProfit));

        var byProduct = (await host.SendAsync(new GetSalesByProductQuery())).Value.OrderBy(r => r.ProductCode).ToList();
        Assert.Equal(new[] { ("INK", 3m, 150m, 90m), ("PEN", 15m, 150m, 90m) },
            byProduct.Select(r => (r.ProductCode, r.QuantitySold, r.Sales, r.Cost)));

        var detail = (await host.SendAsync(new GetSalesDetailQuery())).Value;
        Assert.Equal(4, detail.Count);
        Assert.Equal(300m, detail.Sum(r => r.Quantity * r.Rate));
        Assert.Equal(new[] { a.InvoiceNumber, a.InvoiceNumber },
            (await host.SendAsync(new GetSalesDetailQuery(FromDate: DateTime.Today))).Value.Select(r => r.InvoiceNumber));
        Assert.Equal(2, (await host.SendAsync(new GetSalesDetailQuery(ProductId: s.Pen))).Value.Count);

        Assert.Equal(300m, (await host.SendAsync(new GetSalesBySalespersonQuery())).Value.Sum(r => r.NetSales));
        Assert.Empty((await host.SendAsync(new GetSalesByCustomerQuery(DateTime.Today.AddDays(1)))).Value);
    }
}
