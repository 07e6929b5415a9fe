/*
 * Checks sales and purchase returns: each one moves stock and balance, posts books that net to
 * zero, and is capped at what the source document still has returnable. Cancelling a return puts
 * stock and balance back. A credit note or debit note against the same document lowers that cap. A
 * standing return blocks voiding its invoice.
 */
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Returns;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Enums;
using Xunit;
using static Lornelor.Tests.Jobs.D.SalesShop;

namespace Lornelor.Tests.Jobs.D;

public class ReturnsTests
{
    [Fact]
    public async Task Sales_and_purchase_returns_bring_stock_and_balances_back_and_cancel()
    {
        await using var shop = await OpenAsync();
        // With FBR digital invoicing on, an issued return can't be cancelled.
        await shop.SetFeaturesAsync(f => f with { FbrIntegration = false });
        // The default invoice takes tea from 50 to 40 and sugar from 20 to 15, with a 2000
        // balance.
        var invoice = Ok(await shop.Send(shop.Invoice()));
        Assert.Contains(Ok(await shop.Send(new GetReturnableDocumentsQuery(ReturnKind.Sales))), d => d.Id == invoice.Id);
        // Both invoice lines are offered for return.
        Assert.Equal(2, Ok(await shop.Send(new GetReturnSourceQuery(ReturnKind.Sales, invoice.Id))).Lines.Count);

        // More than was sold is refused.
        Assert.StartsWith("Only 10 of Green Tea Box", (await shop.Send(new CreateSalesReturnCommand(invoice.Id, [new(shop.Tea, 11)]))).Error);

        // 4 × 100 + 200 = 600, so tea becomes 44, sugar 16, and the balance 2000 − 600 = 1400.
        var back = Ok(await shop.Send(new CreateSalesReturnCommand(invoice.Id, [new(shop.Tea, 4), new(shop.Sugar, 1)], Reason: "Damaged box")));
        Assert.Equal(600m, back.TotalAmount);
        Assert.Equal(44m, await shop.StockAsync(shop.Tea));
        Assert.Equal(16m, await shop.StockAsync(shop.Sugar));
        Assert.Equal(1400m, await shop.BalanceAsync());
        var books = await shop.BooksAsync(back.ReturnId);
        Assert.Equal(0m, books.Values.Sum());
        // 390 is 4 × 60 + 150, the goods back at the same per-unit cost the sales tests use.
        Assert.Equal((600m, -600m, 390m, -390m), (books["4101099"], books["1103001"], books["1104001"], books["5101005"]));
        Assert.Equal("Damaged box", Assert.Single(Ok(await shop.Send(new GetReturnsQuery(ReturnKind.Sales)))).Reason);
        // While the return stands the invoice isn't voided: the void would take the same goods back again.
        Assert.Equal($"Invoice {invoice.InvoiceNumber} has return {back.Number}. Cancel the return first.",
            (await shop.Send(new VoidSalesInvoiceCommand(invoice.Id))).Error);
        // The refused void changed neither stock nor balance.
        Assert.Equal((44m, 1400m), (await shop.StockAsync(shop.Tea), await shop.BalanceAsync()));

        // The cancel takes the 4 tea back out (44 → 40) and restores the 2000 balance.
        Ok(await shop.Send(new CancelReturnCommand(ReturnKind.Sales, back.ReturnId, "Entered twice")));
        Assert.Equal(40m, await shop.StockAsync(shop.Tea));
        Assert.Equal(2000m, await shop.BalanceAsync());
        // What a credit note took back can't come back again on a return.
        Ok(await shop.Send(new CreateCustomerCreditNoteCommand(shop.Customer, 0, Lines: [new DocumentLineInput(shop.Tea, 2, 100)], SalesInvoiceId: invoice.Id)));
        // The credit note's 2 tea cut the returnable 10 to 8.
        Assert.StartsWith("Only 8 of Green Tea Box", (await shop.Send(new CreateSalesReturnCommand(invoice.Id, [new(shop.Tea, 9)]))).Error);

        // A purchase bill of 10 tea at 60, then 3 sent back to the supplier.
        var supplier = Ok(await shop.Send(new CreateSupplierCommand("", "Tea Growers")));
        // The bill raises tea 40 + 10 = 50.
        var bill = Ok(await shop.Send(new CreatePurchaseInvoiceCommand(supplier, [new DocumentLineInput(shop.Tea, 10, 60)], WarehouseId: shop.Warehouse)));
        Assert.Equal(50m, await shop.StockAsync(shop.Tea));
        var sent = Ok(await shop.Send(new CreatePurchaseReturnCommand(bill.Id, [new(shop.Tea, 3)])));
        // 3 × 60 = 180, and tea drops to 47.
        Assert.Equal(180m, sent.TotalAmount);
        Assert.Equal(47m, await shop.StockAsync(shop.Tea));
        Assert.Equal(0m, (await shop.BooksAsync(sent.ReturnId)).Values.Sum());
        Ok(await shop.Send(new CreateSupplierDebitNoteCommand(supplier, 0, Lines: [new DocumentLineInput(shop.Tea, 2, 60)], PurchaseInvoiceId: bill.Id)));
        // 10 billed − 3 returned − 2 on the debit note leaves 5.
        Assert.StartsWith("Only 5 of Green Tea Box", (await shop.Send(new CreatePurchaseReturnCommand(bill.Id, [new(shop.Tea, 6)]))).Error);
    }
}
