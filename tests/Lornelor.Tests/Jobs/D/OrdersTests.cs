using Lornelor.Application.Features.Orders;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.D.SalesShop;

namespace Lornelor.Tests.Jobs.D;

public class OrdersTests
{
    [Fact]
    public async Task Quotation_becomes_a_sales_order_billed_in_parts_and_cancelled_quotations_stay_put()
    {
        await using var shop = await OpenAsync();
        SaveOrderCommand Quote(string? reference = null) => new(null, OrderKind.Quotation, shop.Customer, DateTime.Today, DateTime.Today.AddDays(7),
            reference, null, [new OrderLineInput(shop.Tea, 10, 100, 10), new OrderLineInput(shop.Sugar, 4, 200, 0)]);

        var quote = Ok(await shop.Send(Quote("RFQ-7")));
        Assert.Equal((1800m, 100m, 1900m, OrderStatus.Open), (quote.SubTotal, quote.TaxAmount, quote.TotalAmount, quote.Status));
        Assert.Equal(1, Ok(await shop.Send(new CountOrdersQuery(OrderKind.Quotation))));
        Assert.Equal("That conversion isn't possible.", (await shop.Send(new ConvertOrderCommand(quote.Id, OrderTarget.PurchaseInvoice, DateTime.Today))).Error);

        var order = Ok(await shop.Send(new ConvertOrderCommand(quote.Id, OrderTarget.SalesOrder, DateTime.Today)));
        var quoteNow = Assert.Single(Ok(await shop.Send(new GetOrdersQuery(OrderKind.Quotation))));
        Assert.Equal((OrderStatus.Converted, order.Id), (quoteNow.Status, quoteNow.ConvertedToId));
        Assert.False((await shop.Send(new ConvertOrderCommand(quote.Id, OrderTarget.SalesOrder, DateTime.Today))).IsSuccess);

        // Half the sales order, then the other half: two draft invoices, then the order is done.
        var half = Ok(await shop.Send(new BillOrderPartCommand(order.Id, 50, DateTime.Today)));
        var billing = Ok(await shop.Send(new GetOrderBillingQuery(order.Id)));
        Assert.Equal((1800m, 900m, 50m), (billing.OrderValue, billing.BilledValue, billing.BilledPercent));
        var lines = await shop.Db(db => db.SalesInvoiceLines.Where(l => l.SalesInvoiceId == half.Id).OrderBy(l => l.LineNumber).Select(l => l.Quantity).ToListAsync());
        Assert.Equal([5m, 2m], lines);
        Assert.StartsWith("Part of", (await shop.Send(new ConvertOrderCommand(order.Id, OrderTarget.SalesInvoice, DateTime.Today))).Error);
        Ok(await shop.Send(new BillOrderPartCommand(order.Id, 50, DateTime.Today)));
        Assert.Equal(OrderStatus.Converted, Assert.Single(Ok(await shop.Send(new GetOrdersQuery(OrderKind.SalesOrder)))).Status);

        // A second quotation goes straight to a draft invoice; a third is cancelled.
        var second = Ok(await shop.Send(Quote()));
        var invoice = Ok(await shop.Send(new ConvertOrderCommand(second.Id, OrderTarget.SalesInvoice, DateTime.Today)));
        Assert.Equal(DocumentStatus.Draft, await shop.Db(db => db.SalesInvoices.Where(i => i.Id == invoice.Id).Select(i => i.Status).SingleAsync()));
        var third = Ok(await shop.Send(Quote()));
        Ok(await shop.Send(new CancelOrderCommand(third.Id)));
        Assert.Equal(OrderStatus.Cancelled, Ok(await shop.Send(new GetOrdersQuery(OrderKind.Quotation))).Single(o => o.Id == third.Id).Status);
        Assert.Equal(50m, await shop.StockAsync(shop.Tea));
    }
}
