/*
 * Builds sales that carry advance tax and a supplier payment with tax withheld, then reads the
 * advance tax and withholding certificates for a date range. Advance tax certificates are grouped
 * by customer and section, and voided and zero-tax sales are left out. The supplier payment yields
 * one withholding certificate for the income tax and one for the sales tax withheld from it. The
 * last part sets and then clears who signs the certificates in the company options.
 */
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;
using Lornelor.Tests.Jobs.D;
using Xunit;

namespace Lornelor.Tests.Jobs.C;

/// <summary>Advance tax and withholding certificates list what was withheld; the signer is remembered.</summary>
public class TaxCertificatesTests
{
    [Fact]
    public async Task Certificates_list_advance_tax_charged_and_taxes_withheld_from_suppliers()
    {
        await using var shop = await SalesShop.OpenAsync();
        var host = shop.Host;
        var today = DateTime.Today;
        var buyer = SalesShop.Ok(await shop.Send(new CreateCustomerCommand("C-2", "Zafar Mills", NTNCNIC: "0788762", RegistrationType: "Registered")));
        // Each sale is 2 × 100 + 1 × 200 = 400 gross, with the advance tax passed in.
        CreateFullSalesInvoiceCommand Sale(decimal advance) =>
            new(buyer, shop.Warehouse, [new DocumentLineInput(shop.Tea, 2, 100), new DocumentLineInput(shop.Sugar, 1, 200)], AdvanceTaxAmount: advance);
        var first = SalesShop.Ok(await shop.Send(Sale(20m)));
        SalesShop.Ok(await shop.Send(Sale(10m)));
        // A sale with no advance tax gets no certificate.
        SalesShop.Ok(await shop.Send(Sale(0m)));
        SalesShop.Ok(await shop.Send(new VoidSalesInvoiceCommand(SalesShop.Ok(await shop.Send(Sale(20m))).Id, "Wrong buyer")));

        // The range runs from yesterday to today, which covers all four sales.
        var advance = SalesShop.Ok(await host.SendAsync(new GetAdvanceTaxCertificatesQuery(today.AddDays(-1), today)));
        // One certificate per customer and section, the voided sale left out: 20 on 400 (5%) is 236G, 10 on 400 (2.5%) reads as 236H.
        Assert.Equal([("236G", 20m, 400m), ("236H", 10m, 400m)], advance.Certificates.Select(c => (c.Section, c.Tax, c.Gross)).ToList());
        var cert = advance.Certificates[0];
        // Only the first sale went into the 236G certificate, and it falls in a single month.
        Assert.Equal(("Zafar Mills", "0788762", first.InvoiceNumber), (cert.CustomerName, cert.Ntn, Assert.Single(cert.Invoices).Number));
        Assert.Equal(20m, Assert.Single(cert.Months).Tax);
        // The section filter matches regardless of case.
        Assert.Equal("236H", Assert.Single(SalesShop.Ok(await host.SendAsync(new GetAdvanceTaxCertificatesQuery(today, today, Section: "236h"))).Certificates).Section);
        Assert.Equal("The 'from' date is after the 'to' date.", (await host.SendAsync(new GetAdvanceTaxCertificatesQuery(today, today.AddDays(-1)))).Error);

        // A supplier paid 1,000 in cash with 50 income tax (153(1)(a)) and 30 sales tax withheld.
        var cash = await Books.AccountAsync(host, "1101001");
        // 5,000 goes into cash from capital so the payment can be made.
        SalesShop.Ok(await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Journal, VoucherMode.General, today,
            JournalLines: [new(cash, 5_000m, 0m), new(await Books.AccountAsync(host, "3101001"), 0m, 5_000m)])));
        var supplier = SalesShop.Ok(await host.SendAsync(new CreateSupplierCommand("S-1", "Karachi Packers", NTNCNIC: "2046004", City: "Karachi")));
        var paid = SalesShop.Ok(await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Payment, VoucherMode.General, today,
            CashBankAccountId: cash, Party: VoucherParty.Supplier, PartyId: supplier, Amount: 1_000m,
            Withholding: 50m, WithholdingSection: "153(1)(a)", SalesTaxWithheld: 30m)));
        // Cash pays the 1,000 less both amounts withheld: 5,000 − (1,000 − 50 − 30) = 4,080.
        Assert.Equal(4_080m, await Books.BalanceAsync(host, "1101001"));

        var wht = SalesShop.Ok(await host.SendAsync(new GetWithholdingTaxCertificatesQuery(today, today)));
        // There are two certificates, one for the income tax and one for the sales tax withheld.
        Assert.Equal(2, wht.Certificates.Count);
        var income = wht.Certificates.Single(c => !c.IsSalesTax);
        // The party address shown is the supplier's city.
        Assert.Equal(("Karachi Packers", "153(1)(a)", 50m, 1_000m, "Karachi"), (income.PartyName, income.Section, income.TaxDeducted, income.Gross, income.PartyAddress));
        Assert.Equal(paid.VoucherNumber, Assert.Single(income.Lines).Number);
        var salesTax = wht.Certificates.Single(c => c.IsSalesTax);
        Assert.Equal((30m, "Supplies"), (salesTax.TaxDeducted, salesTax.Nature));
        Assert.StartsWith("3(7) of the Sales Tax Act", salesTax.PrintedSection);
        // A range that starts after the payment finds nothing.
        Assert.Empty(SalesShop.Ok(await host.SendAsync(new GetWithholdingTaxCertificatesQuery(today.AddDays(1), today.AddDays(2)))).Certificates);
        Assert.Equal("The 'from' date is after the 'to' date.", (await host.SendAsync(new GetWithholdingTaxCertificatesQuery(today, today.AddDays(-1)))).Error);

        // Who signs: trimmed, cut to 100 characters; blank clears.
        SalesShop.Ok(await host.SendAsync(new RememberCertificateSignerCommand("  Ali Khan ", new string('D', 130))));
        var options = SalesShop.Ok(await host.SendAsync(new GetCompanyOptionsQuery()));
        // The 130-character designation is cut to 100.
        Assert.Equal(("Ali Khan", 100), (options.CertificateSignedBy, options.CertificateDesignation!.Length));
        SalesShop.Ok(await host.SendAsync(new RememberCertificateSignerCommand(" ", null)));
        Assert.Null(SalesShop.Ok(await host.SendAsync(new GetCompanyOptionsQuery())).CertificateSignedBy);
    }
}
