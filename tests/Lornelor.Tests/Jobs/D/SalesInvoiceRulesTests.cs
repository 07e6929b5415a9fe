using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Products;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Enums;
using Xunit;
using static Lornelor.Tests.Jobs.D.SalesShop;

namespace Lornelor.Tests.Jobs.D;

public class SalesInvoiceRulesTests
{
    [Fact]
    public async Task Credit_limit_typed_number_and_no_tax_rules_hold_an_invoice_back()
    {
        await using var shop = await OpenAsync();

        // 2,000 on account over a 1,500 limit is refused; the same sale paid in cash is not a receivable.
        var limited = Ok(await shop.Send(new CreateCustomerCommand("", "Limited Stores", CreditLimit: 1500)));
        Assert.Equal($"Credit limit exceeded. Limit: {1500m:N2}, Outstanding: {0m:N2}, Invoice: {2000m:N2}",
            (await shop.Send(shop.Invoice() with { CustomerId = limited })).Error);
        Ok(await shop.Send(shop.Invoice() with { CustomerId = limited, PaymentMode = InvoicePaymentMode.Cash }));
        Assert.Equal(0m, await shop.BalanceAsync(limited));
        // With limits switched off the quick invoice is not refused on a limit either.
        var quick = new CreateSalesInvoiceCommand(limited, "Limited Stores", 2000m, "Repair");
        Assert.StartsWith("Credit limit exceeded.", (await shop.Send(quick)).Error);
        await shop.SetFeaturesAsync(f => f with { EnforceCreditLimits = false });
        Ok(await shop.Send(quick));

        // A typed number is used when automatic numbering is off, and only once.
        var options = Ok(await shop.Send(new GetCompanyOptionsQuery()));
        Ok(await shop.Send(new SaveCompanyOptionsCommand(options with { InvoiceNumbering = options.InvoiceNumbering with { AutoNumber = false } })));
        var typed = shop.Invoice() with { Lines = [new DocumentLineInput(shop.Tea, 1, 100)], InvoiceNumber = " INV-77 " };
        Assert.Equal("INV-77", Ok(await shop.Send(typed)).InvoiceNumber);
        Assert.Equal("Invoice number INV-77 is already used. Type another number.", (await shop.Send(typed)).Error);

        // Taxes switched off from today: a taxed invoice today is refused, one dated before the switch still carries tax.
        await shop.SetFeaturesAsync(f => f with { Taxes = false, TaxesChangedOn = DateTime.Today });
        var taxed = shop.Invoice() with { Lines = [new DocumentLineInput(shop.Tea, 1, 100)], SalesTaxAmount = 18 };
        Assert.Equal(NoTaxes.RefusedOn(DateTime.Today, (await FeaturesAsync(shop))), (await shop.Send(taxed)).Error);
        Assert.Equal(118m, Ok(await shop.Send(taxed with { InvoiceDate = DateTime.Today.AddDays(-1) })).TotalAmount);
        await shop.SetFeaturesAsync(f => f with { TaxesChangedOn = null });
        Assert.Equal(NoTaxes.RefusedMessage, (await shop.Send(taxed with { InvoiceDate = DateTime.Today.AddDays(-1) })).Error);
    }

    [Fact]
    public async Task Daily_checks_set_to_stop_hold_back_a_manager_but_only_ask_an_administrator()
    {
        await using var shop = await OpenAsync();
        await shop.SetFeaturesAsync(f => f with
        {
            BelowMinimumPrice = CheckLevel.Stop, MrpFarFromRate = CheckLevel.Stop, BelowCost = CheckLevel.Stop, DuplicateSupplierBill = CheckLevel.Stop,
        });
        Ok(await shop.Send(new SetItemDetailsCommand(shop.Tea, false, "", 0, MinSalePrice: 90)));
        var supplier = Ok(await shop.Send(new CreateSupplierCommand("", "Tea Growers")));
        var bill = new CreatePurchaseInvoiceCommand(supplier, [new DocumentLineInput(shop.Tea, 10, 60)], SupplierBillNumber: "TG-501", WarehouseId: shop.Warehouse);
        var billed = Ok(await shop.Send(bill));
        Ok(await shop.Send(new CreateUserCommand("maria", "Maria Manager", "maria@example.com", "Secret#2024", UserRole.Manager)));

        // The owner (an administrator) is only asked, so a sale below cost goes through.
        Ok(await shop.Send(shop.Invoice() with { Lines = [new DocumentLineInput(shop.Sugar, 1, 140)] }));
        Assert.Equal(19m, await shop.StockAsync(shop.Sugar));

        await shop.Host.SignInAsync("maria", "Secret#2024");
        async Task<string> Refused(params DocumentLineInput[] lines) => (await shop.Send(shop.Invoice() with { Lines = lines })).Error;
        Assert.Equal($"Green Tea Box is priced at {80m:N2}, below its minimum sale price of {90m:N2}.",
            await Refused(new(shop.Sugar, 1, 200), new(shop.Tea, 1, 80)));
        Assert.Equal($"Green Tea Box: the retail price (MRP) of {95m:N2} is below the sale rate of {100m:N2}.",
            await Refused(new DocumentLineInput(shop.Tea, 1, 100, RetailPrice: 95)));
        Assert.StartsWith($"Green Tea Box: the retail price (MRP) of {400m:N2} is more than 3 times the sale rate of {100m:N2}.",
            await Refused(new DocumentLineInput(shop.Tea, 1, 100, RetailPrice: 400)));
        // Below cost counts the line discount: 160 less 100 off 5 bags is 140 a bag, under the 150 cost.
        Assert.Equal($"Sugar Bag is priced at {140m:N2}, below its cost of {150m:N2}.",
            await Refused(new DocumentLineInput(shop.Sugar, 5, 160, DiscountAmount: 100)));
        Assert.Equal($"This supplier's bill TG-501 is already entered on {billed.DocumentNumber}.",
            (await shop.Send(bill with { SupplierBillNumber = " TG-501" })).Error);
        Assert.Equal((60m, 19m), (await shop.StockAsync(shop.Tea), await shop.StockAsync(shop.Sugar)));

        // Within the rules the manager's sale goes through: MRP 250 is within three times a rate of 100.
        Ok(await shop.Send(shop.Invoice() with { Lines = [new DocumentLineInput(shop.Tea, 2, 100, RetailPrice: 250)] }));
        Assert.Equal(58m, await shop.StockAsync(shop.Tea));
    }

    private static async Task<FeatureOptions> FeaturesAsync(SalesShop shop) => Ok(await shop.Send(new GetCompanyOptionsQuery())).Features;
}
