/*
 * Builds a month of sales and a purchase bill, then checks the sales tax return and the Section 8B
 * figures against them. Issued invoices count and a draft does not. Voiding an invoice removes its
 * tax from both reports. A credit note tied to a sale with further tax lowers the month's further
 * tax by the note's share of that sale.
 */
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using Lornelor.Application.Features.Tax;
using Lornelor.Tests.Jobs.D;
using Xunit;

namespace Lornelor.Tests.Jobs.C;

/// <summary>The month's sales tax return and the Section 8B analysis from the month's taxed sales and purchases.</summary>
public class SalesTaxReturnTests
{
    [Fact]
    public async Task Return_and_section_8b_equal_the_months_issued_sales_and_bills()
    {
        await using var shop = await SalesShop.OpenAsync();
        var today = DateTime.Today;
        // 2,000 + 500 at 18%: 450 output tax over three lines; a draft is not a sale.
        SalesShop.Ok(await shop.Send(shop.Invoice(taxPercent: 18)));
        // 5 at 100 is the 500 of the three lines. It is kept so that it can be voided later.
        var second = SalesShop.Ok(await shop.Send(new CreateFullSalesInvoiceCommand(shop.Customer, shop.Warehouse, [new DocumentLineInput(shop.Tea, 5, 100)], SalesTaxPercent: 18)));
        SalesShop.Ok(await shop.Send(shop.Invoice(taxPercent: 18, draft: true)));
        var supplier = SalesShop.Ok(await shop.Send(new CreateSupplierCommand("S-1", "Lahore Wholesale", NTNCNIC: "0788762")));
        // 10 at 60 makes a 600 bill, with 108 of input tax, which is 18% of it.
        SalesShop.Ok(await shop.Send(new CreatePurchaseInvoiceCommand(supplier, [new DocumentLineInput(shop.Tea, 10m, 60m)], TaxAmount: 108m, SupplierBillNumber: "LW-9")));

        // Month 13 is rejected before any figures are read.
        Assert.Equal("Choose a month.", (await shop.Send(new GetSalesTaxReturnQuery(today.Year, 13))).Error);
        var r = SalesShop.Ok(await shop.Send(new GetSalesTaxReturnQuery(today.Year, today.Month)));
        Assert.Equal(3, r.Sales.Count);
        // 450 is 18% of 2,500; no line carries further tax yet.
        Assert.Equal((2500m, 450m, 0m), (r.SalesValue, r.OutputTax, r.FurtherTax));
        Assert.Equal([1000m, 1000m, 500m], r.Sales.Select(s => s.ValueExcludingTax).ToList());
        Assert.All(r.Sales, s => Assert.Equal(("Ali Traders", FbrBuyerRules.Registered), (s.BuyerName, s.BuyerType)));
        var bill = Assert.Single(r.Purchases);
        Assert.Equal(("LW-9", "0788762", FbrBuyerRules.Registered, 600m, 108m), (bill.DocumentNumber, bill.SupplierNtn, bill.SupplierType, bill.ValueExcludingTax, bill.SalesTax));
        // Payable is output less input: 450 − 108 = 342.
        Assert.Equal(342m, r.Payable);
        // The same month of last year has no sales, so the year is part of the filter.
        Assert.Empty(SalesShop.Ok(await shop.Send(new GetSalesTaxReturnQuery(today.Year - 1, today.Month))).Sales);

        // Section 8B (category Other: input capped at 90% of output): this month first, then last month.
        var s8b = SalesShop.Ok(await shop.Send(new GetSection8BQuery()));
        Assert.True(s8b.Applies);
        var now = s8b.Months[0];
        // The 90% cap on 450 is 405, which is above the 108 of input, so all of it is adjustable
        // and none is disallowed. The minimum of 45 is 10% of 450.
        Assert.Equal((450m, 108m, 108m, 0m, 342m, 45m), (now.Output, now.Input, now.Adjustable, now.Disallowed, now.Payable, now.Minimum));
        Assert.Equal((0m, 0m), (s8b.Months[1].Output, s8b.Months[1].Input));

        // A voided invoice leaves both.
        SalesShop.Ok(await shop.Send(new VoidSalesInvoiceCommand(second.Id, "Wrong buyer")));
        // Voiding the 500 sale takes off its 90 of tax: 450 − 90 = 360.
        Assert.Equal(360m, SalesShop.Ok(await shop.Send(new GetSalesTaxReturnQuery(today.Year, today.Month))).OutputTax);
        Assert.Equal(360m, SalesShop.Ok(await shop.Send(new GetSection8BQuery())).Months[0].Output);

        // A credit note against a sale with further tax takes back its share of it: 8 of the 80.
        var further = SalesShop.Ok(await shop.Send(shop.Invoice(taxPercent: 18) with { FurtherTaxPercent = 4 }));
        // The note covers 200 of the 2,000 sale, a tenth, so 8 of the 80 further tax (4% of 2,000)
        // comes back: 80 − 8 = 72.
        SalesShop.Ok(await shop.Send(new CreateCustomerCreditNoteCommand(shop.Customer, 0, SalesTaxAmount: 36, Lines: [new DocumentLineInput(shop.Tea, 2, 100)], SalesInvoiceId: further.Id)));
        Assert.Equal(72m, SalesShop.Ok(await shop.Send(new GetSalesTaxReturnQuery(today.Year, today.Month))).FurtherTax);
    }
}
