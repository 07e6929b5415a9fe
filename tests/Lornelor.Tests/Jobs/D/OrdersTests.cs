/*
 * Walks orders through their conversions. A sales quotation becomes a sales order, which is billed
 * in percentage parts to draft invoices, and a quotation can also be converted whole; a salesman
 * cancels his own quotation. An approval rule turns a cashier's cancel into an approval request.
 * Supplier quotations raised from a purchase requisition are compared line by line and in total.
 * Order states and links are read back through the order queries and the database.
 */
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Orders;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Purchases;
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
        // Tea is 10 × 100 with 10 percent tax, and sugar is 4 × 200 with none.
        SaveOrderCommand Quote(string? reference = null) => new(null, OrderKind.Quotation, shop.Customer, DateTime.Today, DateTime.Today.AddDays(7),
            reference, null, [new OrderLineInput(shop.Tea, 10, 100, 10), new OrderLineInput(shop.Sugar, 4, 200, 0)]);

        var quote = Ok(await shop.Send(Quote("RFQ-7")));
        // 1000 + 800 = 1800; 10% on the 1000 of tea gives 100 tax, for a total of 1900.
        Assert.Equal((1800m, 100m, 1900m, OrderStatus.Open), (quote.SubTotal, quote.TaxAmount, quote.TotalAmount, quote.Status));
        Assert.Equal(1, Ok(await shop.Send(new CountOrdersQuery(OrderKind.Quotation))));
        // A sales quotation cannot become a purchase invoice.
        Assert.Equal("That conversion isn't possible.", (await shop.Send(new ConvertOrderCommand(quote.Id, OrderTarget.PurchaseInvoice, DateTime.Today))).Error);

        var order = Ok(await shop.Send(new ConvertOrderCommand(quote.Id, OrderTarget.SalesOrder, DateTime.Today)));
        var quoteNow = Assert.Single(Ok(await shop.Send(new GetOrdersQuery(OrderKind.Quotation))));
        // Converting marks the quotation Converted and links it to the new order.
        Assert.Equal((OrderStatus.Converted, order.Id), (quoteNow.Status, quoteNow.ConvertedToId));
        // A quotation that is already converted cannot be converted again.
        Assert.False((await shop.Send(new ConvertOrderCommand(quote.Id, OrderTarget.SalesOrder, DateTime.Today))).IsSuccess);

        // Half the sales order, then the other half: two draft invoices, then the order is done.
        var half = Ok(await shop.Send(new BillOrderPartCommand(order.Id, 50, DateTime.Today)));
        var billing = Ok(await shop.Send(new GetOrderBillingQuery(order.Id)));
        // 50% of the 1800 order value is 900; the billed figures leave tax out.
        Assert.Equal((1800m, 900m, 50m), (billing.OrderValue, billing.BilledValue, billing.BilledPercent));
        var lines = await shop.Db(db => db.SalesInvoiceLines.Where(l => l.SalesInvoiceId == half.Id).OrderBy(l => l.LineNumber).Select(l => l.Quantity).ToListAsync());
        // Half of 10 tea and 4 sugar gives lines of 5 and 2.
        Assert.Equal([5m, 2m], lines);
        // A partly billed order cannot be converted whole.
        Assert.StartsWith("Part of", (await shop.Send(new ConvertOrderCommand(order.Id, OrderTarget.SalesInvoice, DateTime.Today))).Error);
        Ok(await shop.Send(new BillOrderPartCommand(order.Id, 50, DateTime.Today)));
        // With 100 percent billed, the order reads Converted.
        Assert.Equal(OrderStatus.Converted, Assert.Single(Ok(await shop.Send(new GetOrdersQuery(OrderKind.SalesOrder)))).Status);

        // A second quotation goes straight to a draft invoice; a third, a salesman's, he cancels.
        var second = Ok(await shop.Send(Quote()));
        var invoice = Ok(await shop.Send(new ConvertOrderCommand(second.Id, OrderTarget.SalesInvoice, DateTime.Today)));
        Assert.Equal(DocumentStatus.Draft, await shop.Db(db => db.SalesInvoices.Where(i => i.Id == invoice.Id).Select(i => i.Status).SingleAsync()));
        // A whole conversion bills the full 1800 on one draft invoice.
        Assert.Equal((1800m, invoice.Number), (Ok(await shop.Send(new GetOrderBillingQuery(second.Id))).BilledValue, Assert.Single(Ok(await shop.Send(new GetOrderBillingQuery(second.Id))).Invoices)));
        Ok(await shop.Send(new CreateUserCommand("sam", "Sam Sales", "sam@example.com", "Sam#2024x", UserRole.Salesman)));
        await shop.Host.SignInAsync("sam", "Sam#2024x");
        var third = Ok(await shop.Send(Quote()));
        // Signed in as the salesman, the third quotation is cancelled directly.
        Ok(await shop.Send(new CancelOrderCommand(third.Id)));
        Assert.Equal(OrderStatus.Cancelled, Ok(await shop.Send(new GetOrdersQuery(OrderKind.Quotation))).Single(o => o.Id == third.Id).Status);
        // None of the orders or draft invoices moved stock.
        Assert.Equal(50m, await shop.StockAsync(shop.Tea));
    }

    [Fact]
    public async Task A_cashiers_cancelled_quotation_waits_under_a_rule_that_covers_changes()
    {
        await using var shop = await OpenAsync();
        var options = Ok(await shop.Send(new GetCompanyOptionsQuery()));
        // A single rule with a band from 0 and no upper bound; the test shows it catches a
        // cashier's quotation cancel.
        Ok(await shop.Send(new SaveCompanyOptionsCommand(options with { VoucherApprovalRules =
            [new(VoucherKind.Receipt, true, true, [new(0m, null)], "quotation")] })));
        var quote = Ok(await shop.Send(new SaveOrderCommand(null, OrderKind.Quotation, shop.Customer, DateTime.Today, null, null, null, [new OrderLineInput(shop.Tea, 1, 100, 0)])));
        Ok(await shop.Send(new CreateUserCommand("till", "Till Clerk", "till@example.com", "Till#2024", UserRole.Cashier)));
        await shop.Host.SignInAsync("till", "Till#2024");
        // The cancel comes back as a failure whose message says it was sent for approval.
        Assert.StartsWith("Sent for approval: Cancel QT-", (await shop.Send(new CancelOrderCommand(quote.Id))).Error);
    }

    [Fact]
    public async Task Supplier_quotations_raised_from_a_requisition_are_compared_by_rate_and_total()
    {
        await using var shop = await OpenAsync();
        var karachi = Ok(await shop.Send(new CreateSupplierCommand("", "Karachi Mills")));
        var lahore = Ok(await shop.Send(new CreateSupplierCommand("", "Lahore Foods")));
        // A requisition carries its supplier in the party slot.
        var requisition = Ok(await shop.Send(new SaveOrderCommand(null, OrderKind.Requisition, karachi, DateTime.Today, null, null, null,
            [new OrderLineInput(shop.Tea, 10, 60, 0), new OrderLineInput(shop.Sugar, 4, 150, 0)])));
        async Task<Guid> Quote(Guid supplier, params OrderLineInput[] lines)
        {
            // Each supplier quotation is first converted from the requisition, then saved over
            // with the supplier and its own rates.
            var sq = Ok(await shop.Send(new ConvertOrderCommand(requisition.Id, OrderTarget.SupplierQuotation, DateTime.Today)));
            return Ok(await shop.Send(new SaveOrderCommand(sq.Id, OrderKind.SupplierQuotation, supplier, DateTime.Today, null, null, null, lines))).Id;
        }

        // Karachi quotes both (550 + 4 x 160 + 10% = 1,254); Lahore only tea, cheaper after its 5% tax. A sales quotation stays out.
        var full = await Quote(karachi, new(shop.Tea, 10, 55, 0), new(shop.Sugar, 4, 160, 10));
        // Lahore: 10 × 50 plus 5% = 525, and its tea rate with tax of 52.5 beats Karachi's 55.
        var part = await Quote(lahore, new OrderLineInput(shop.Tea, 10, 50, 5));
        Ok(await shop.Send(new SaveOrderCommand(null, OrderKind.Quotation, shop.Customer, DateTime.Today, null, null, null, [new OrderLineInput(shop.Tea, 10, 1, 0)])));

        var grid = Ok(await shop.Send(new GetQuotationComparisonQuery(requisition.Id)));
        Assert.Equal(new[] { ("Green Tea Box", 10m), ("Sugar Bag", 4m) }, grid.Rows.Select(r => (r.Name, r.Requested)));
        // On the tea row the lower rate with tax is marked best.
        Assert.Equal(new[] { (part, 52.5m, true), (full, 55m, false) }, grid.Rows[0].Offers.Select(o => (o.QuotationId, o.RateWithTax, o.IsBest)));
        // In totals Karachi is marked best despite its higher figure, because it quotes both items
        // and Lahore quotes one.
        Assert.Equal(new[] { (part, 525m, 1, false), (full, 1254m, 2, true) }, grid.Totals.Select(t => (t.QuotationId, t.Total, t.Items, t.IsBest)));
        // With no requisition id the comparison gives the same totals here; the sales quotation
        // does not join them.
        Assert.Equal(grid.Totals, Ok(await shop.Send(new GetQuotationComparisonQuery(null))).Totals);
        // An unknown requisition id is refused.
        Assert.Equal("Requisition not found.", (await shop.Send(new GetQuotationComparisonQuery(Guid.NewGuid()))).Error);

        // A requisition is saved before its supplier is known; it can't go out for quotes until one is chosen.
        var unnamed = Ok(await shop.Send(new SaveOrderCommand(null, OrderKind.Requisition, Guid.Empty, DateTime.Today, null, null, null, [new OrderLineInput(shop.Tea, 5, 60, 0)])));
        // Converting that requisition to a supplier quotation is refused until a supplier is set.
        Assert.Equal("Choose the supplier on the requisition and save it first.",
            (await shop.Send(new ConvertOrderCommand(unnamed.Id, OrderTarget.SupplierQuotation, DateTime.Today))).Error);
    }
}
