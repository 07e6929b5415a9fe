/*
 * Creates sales invoices and purchase bills with and without sales tax, scenario ids and advance
 * tax, then checks the tax reports that split them by rate and scenario, the drill-down that lists
 * the documents behind a total, and the list of advance tax. The drill-down query's two flags, as
 * used here, choose sales or purchases and grouping by scenario or by rate, and its key must match
 * a report row's key.
 */
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Reporting;
using Lornelor.Application.Features.Sales;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class TaxReportsTests
{
    [Fact]
    public async Task Tax_reports_split_sales_and_bills_by_rate_and_scenario_and_list_advance_tax()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        // 200 at 18% (tax 36) on scenario SN002, and an untaxed 50 without one.
        var taxed = GSeed.Ok(await host.SendAsync(new CreateFullSalesInvoiceCommand(s.Customer, s.Warehouse,
            [new DocumentLineInput(s.Pen, 10, 10m, FbrScenarioId: "SN002"), new DocumentLineInput(s.Ink, 2, 50m, FbrScenarioId: "sn002")],
            SalesTaxPercent: 18)));
        // This invoice has neither a tax percent nor a scenario id.
        var plain = GSeed.Ok(await host.SendAsync(new CreateFullSalesInvoiceCommand(s.Customer, s.Warehouse, [new DocumentLineInput(s.Pen, 5, 10m)])));

        var byRate = GSeed.Ok(await host.SendAsync(new GetSalesByTaxRateQuery()));
        // Pens 10 × 10 plus ink 2 × 50 make 200, and 18% of that is 36, for a total of 236; the
        // untaxed 50 is keyed "none".
        Assert.Equal(new[] { ("18", 1, 200m, 36m, 236m), ("none", 1, 50m, 0m, 50m) },
            byRate.Select(r => (r.Key, r.Invoices, r.Value, r.SalesTax, r.Total)));
        var scenarios = GSeed.Ok(await host.SendAsync(new GetSalesByScenarioQuery()));
        // Invoices without a scenario id are grouped under a dash.
        Assert.Equal(new[] { ("SN002", 200m, 36m), ("—", 50m, 0m) }, scenarios.Select(r => (r.ScenarioId, r.Value, r.SalesTax)));
        Assert.Equal("Goods at standard rate to unregistered buyers", scenarios[0].Title);

        // Drilling into a total lists the documents behind it; a rate nothing was sold at lists none.
        var docs = GSeed.Ok(await host.SendAsync(new GetTaxReportDocumentsQuery(true, false, "18")));
        Assert.Equal((taxed.Id, taxed.InvoiceNumber, "Ali Stores", 236m), (Assert.Single(docs).DocumentId, docs[0].Number, docs[0].PartyName, docs[0].Total));
        Assert.Equal(plain.Id, Assert.Single(GSeed.Ok(await host.SendAsync(new GetTaxReportDocumentsQuery(true, false, "none")))).DocumentId);
        Assert.Empty(GSeed.Ok(await host.SendAsync(new GetTaxReportDocumentsQuery(true, false, "17"))));
        // The key is matched after trimming and ignoring case, so " sn002 " still finds the taxed
        // invoice.
        Assert.Single(GSeed.Ok(await host.SendAsync(new GetTaxReportDocumentsQuery(true, true, " sn002 "))));

        // A bill with 54 sales tax and 1% advance tax u/s 236G; a second bill without advance tax is not listed.
        var bill = GSeed.Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(s.Supplier, [new DocumentLineInput(s.Pen, 50, 6m)],
            TaxAmount: 54m, SupplierBillNumber: "KM-7", WarehouseId: s.Warehouse,
            Extras: new PurchaseBillExtras(AdvanceTax: 3.54m, AdvanceTaxPercent: 1m, AdvanceTaxSection: "236G"))));
        GSeed.Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(s.Supplier, [new DocumentLineInput(s.Ink, 1, 30m)], WarehouseId: s.Warehouse)));
        var purchases = GSeed.Ok(await host.SendAsync(new GetPurchasesByScenarioQuery()));
        // Both bills have no scenario, so they form one row: 300 + 30 = 330 in value and 54 in
        // tax.
        Assert.Equal(new[] { (330m, 54m) }, purchases.Select(r => (r.Value, r.SalesTax)));
        var billDocs = GSeed.Ok(await host.SendAsync(new GetTaxReportDocumentsQuery(false, true, "—")));
        Assert.Equal(new[] { "Karachi Mills", "Karachi Mills" }, billDocs.Select(d => d.PartyName));

        // Only the bill carrying advance tax is listed.
        var advance = Assert.Single(GSeed.Ok(await host.SendAsync(new GetAdvanceTaxCollectedQuery())));
        Assert.Equal((bill.Id, false, "Karachi Mills", "KM-7", "236G", 354m, 1m, 3.54m),
            (advance.DocumentId, advance.IsReturn, advance.SupplierName, advance.SupplierBillNumber, advance.Section, advance.ValueIncludingTaxes, advance.Rate, advance.AdvanceTax));
        // A start date of tomorrow excludes the bill.
        Assert.Empty(GSeed.Ok(await host.SendAsync(new GetAdvanceTaxCollectedQuery(FromDate: DateTime.Today.AddDays(1)))));
    }
}
