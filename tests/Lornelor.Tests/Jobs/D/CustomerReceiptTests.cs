/*
 * Checks that receipts against one invoice lower the customer balance and the amount the invoice
 * still owes. Each receipt debits cash or bank and credits the customer account. The invoice is
 * marked Paid when the last part comes in.
 */
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.D.SalesShop;

namespace Lornelor.Tests.Jobs.D;

public class CustomerReceiptTests
{
    [Fact]
    public async Task Receipts_settle_an_open_invoice_partly_then_fully()
    {
        await using var shop = await OpenAsync();
        var invoice = Ok(await shop.Send(shop.Invoice()));
        Assert.Equal(2000m, await shop.BalanceAsync());

        var part = Ok(await shop.Send(new CreateCustomerReceiptCommand(shop.Customer, 500, invoice.Id, "Cheque 1")));
        Assert.Equal(1500m, part.CustomerBalanceAfter);
        // A receipt with the default mode debits 1101001 and credits the customer account 1103001.
        Assert.Equal(("1101001", "1103001"), (part.DebitAccount, part.CreditAccount));
        var books = await shop.BooksAsync(part.ReceiptId);
        Assert.Equal(500m, books["1101001"]);
        Assert.Equal(-500m, books["1103001"]);

        var open = Assert.Single(Ok(await shop.Send(new GetCustomerOpenInvoicesQuery(shop.Customer))));
        // The 2000 total less the 500 paid leaves 1500 due.
        Assert.Equal((2000m, 500m, 1500m), (open.TotalAmount, open.PaidAmount, open.BalanceDue));

        // More than the invoice still owes is refused; nought is refused.
        Assert.StartsWith("Amount exceeds invoice balance due", (await shop.Send(new CreateCustomerReceiptCommand(shop.Customer, 1600, invoice.Id))).Error);
        Assert.False((await shop.Send(new CreateCustomerReceiptCommand(shop.Customer, 0))).IsSuccess);

        // A Transfer receipt debits 1102001 instead of 1101001.
        var rest = Ok(await shop.Send(new CreateCustomerReceiptCommand(shop.Customer, 1500, invoice.Id, PaymentMode: InvoicePaymentMode.Transfer)));
        Assert.Equal(0m, rest.CustomerBalanceAfter);
        Assert.Equal("1102001", rest.DebitAccount);
        // A fully paid invoice drops off the open list.
        Assert.Empty(Ok(await shop.Send(new GetCustomerOpenInvoicesQuery(shop.Customer))));
        Assert.Equal(PaymentStatus.Paid, await shop.Db(db => db.SalesInvoices.Where(i => i.Id == invoice.Id).Select(i => i.PaymentStatus).SingleAsync()));
        // Only the two accepted receipts are stored; the refused ones leave no row.
        Assert.Equal(2, await shop.Db(db => db.CustomerReceipts.CountAsync()));
    }
}
