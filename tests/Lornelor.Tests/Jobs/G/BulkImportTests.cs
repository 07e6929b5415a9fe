using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Import;
using Lornelor.Application.Features.Products;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class BulkImportTests
{
    static ImportSheet Sheet(string[] headers, params string[][] rows) =>
        new(headers, rows.Select((r, i) => new ImportSheetRow(i + 2, r)).ToList());

    static Task<T> Read<T>(TestHost host, Func<IApplicationDbContext, Task<T>> read) =>
        host.WithScopeAsync(sp => read(sp.GetRequiredService<IApplicationDbContext>()));

    /// <summary>Debit less credit posted to an account code.</summary>
    static Task<decimal> NetAsync(TestHost host, string code) =>
        Read(host, db => db.JournalEntryLines.Where(l => l.AccountCode == code && !l.IsDeleted).SumAsync(l => l.DebitAmount - l.CreditAmount));

    static async Task<ImportRunResult> CheckThenRunAsync(TestHost host, ImportKind kind, ImportSheet sheet, int ready, int errors)
    {
        var check = GSeed.Ok(await host.SendAsync(new CheckImportQuery(kind, sheet, ExistingRecords.Skip)));
        Assert.True((ready, errors) == (check.Ready, check.Errors), string.Join("\n", check.Rows.Select(r => $"{r.RowNumber} {r.Status} {r.Message}")));
        var run = GSeed.Ok(await host.SendAsync(new RunImportCommand(kind, sheet, ExistingRecords.Skip, DateTime.Today)));
        Assert.True(run.Failed.Count == 0, string.Join("\n", run.Failed.Select(r => $"{r.RowNumber} {r.Message}")));
        return run;
    }

    [Fact]
    public async Task Openings_vouchers_invoices_and_bills_import_from_sheets()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        var day = DateTime.Today.ToString("dd/MM/yyyy");

        var openings = Sheet(["Account", "Debit", "Credit"],
            ["1101001", "50000", ""], ["1102001", "20000", ""], ["3101001", "", "70000"], ["9999999", "5", ""]);
        Assert.Equal(3, (await CheckThenRunAsync(host, ImportKind.OpeningBalances, openings, ready: 3, errors: 1)).Added);
        Assert.Equal((50000m, 20000m, -70000m), (await NetAsync(host, "1101001"), await NetAsync(host, "1102001"), await NetAsync(host, "3101001")));

        // Rows with one Voucher No make one voucher; J2 doesn't balance, so both its rows are refused.
        var journals = Sheet(["Voucher No", "Date", "Account Code", "Debit", "Credit", "Narration"],
            ["J1", day, "6102001", "1500", "", "Freight"], ["J1", day, "1101001", "", "1500", ""],
            ["J2", day, "6102001", "100", "", "Short"], ["J2", day, "1101001", "", "90", ""]);
        Assert.Equal(1, (await CheckThenRunAsync(host, ImportKind.JournalVouchers, journals, ready: 2, errors: 2)).Added);
        Assert.Equal(1500m, await NetAsync(host, "6102001"));
        // The same voucher in the books without an import's key (made by hand) is skipped, not posted twice.
        await Read(host, db => db.Vouchers.ExecuteUpdateAsync(v => v.SetProperty(x => x.ImportKey, (string?)null)));
        Assert.Equal(2, GSeed.Ok(await host.SendAsync(new CheckImportQuery(ImportKind.JournalVouchers, journals, ExistingRecords.Skip))).Skipped);
        // A customer credited against a supplier debited is a set-off note: the supplier's debit note against the customer.
        var setOff = Sheet(["Voucher No", "Date", "Party Code", "Debit", "Credit"], ["J3", day, "C1", "", "300"], ["J3", day, "S1", "300", ""]);
        Assert.Equal(1, (await CheckThenRunAsync(host, ImportKind.JournalVouchers, setOff, ready: 2, errors: 0)).Added);
        Assert.Equal((-300m, 300m), (await NetAsync(host, "1103001"), await NetAsync(host, "2101001")));

        // A receipt from a customer named by code, a payment to a supplier named by name, one to an account, and a bad amount.
        var cash = Sheet(["Type", "Date", "Cash / Bank Code", "Party Code", "Received From / Paid To", "Amount"],
            ["RV", day, "1101001", "C1", "", "5000"], ["PV", day, "1101001", "", "Karachi Mills", "2000"], ["PV", day, "1101001", "6102001", "", "400"], ["PV", day, "1101001", "S1", "", "abc"]);
        Assert.Equal(3, (await CheckThenRunAsync(host, ImportKind.CashVouchers, cash, ready: 3, errors: 1)).Added);
        Assert.Equal((50000m - 1500m + 5000m - 2000m - 400m, 1900m), (await NetAsync(host, "1101001"), await NetAsync(host, "6102001")));
        Assert.Equal(3, GSeed.Ok(await host.SendAsync(new CheckImportQuery(ImportKind.CashVouchers, cash, ExistingRecords.Skip))).Skipped);
        // Another receipt of that day and amount is asked about, and saved on yes.
        var like = Sheet(["Type", "Date", "Cash / Bank Code", "Party Code", "Amount"], ["RV", day, "1101001", "3101001", "5000"]);
        Assert.Equal(1, GSeed.Ok(await host.SendAsync(new RunImportCommand(ImportKind.CashVouchers, like, ExistingRecords.Skip, DateTime.Today, LookAlikesConfirmed: true))).Added);

        // Invoices: one per Invoice No; a blank rate takes the sale price; the unregistered buyer pays 4% further tax.
        var invoices = Sheet(["Invoice No", "Date", "Customer", "Product", "Quantity", "Rate", "Save as"],
            ["INV-900", day, "C1", "PEN", "10", "10", "Confirmed"], ["INV-900", day, "C1", "INK", "2", "", "Confirmed"],
            ["INV-901", day, "Ali Stores", "PEN", "3", "", "Confirmed"]);
        Assert.Equal(2, (await CheckThenRunAsync(host, ImportKind.SalesInvoices, invoices, ready: 3, errors: 0)).Added);
        // The invoices take the business's own numbers and keep the sheet's in their description, so the same file again is skipped.
        var saved = await Read(host, db => db.SalesInvoices.OrderBy(i => i.InvoiceNumber).Select(i => new { i.Description, i.TotalAmount }).ToListAsync());
        Assert.Equal(new[] { ("Imported from Excel: INV-900", 244m), ("Imported from Excel: INV-901", 36.6m) }, saved.Select(i => (i.Description!, i.TotalAmount)));
        // Without a Due Date an invoice is due 30 days after its date.
        Assert.Equal(DateTime.Today.AddDays(30), await Read(host, db => db.SalesInvoices.Select(i => i.DueDate).FirstAsync()));
        Assert.Equal(3, GSeed.Ok(await host.SendAsync(new CheckImportQuery(ImportKind.SalesInvoices, invoices, ExistingRecords.Skip))).Skipped);
        Assert.Equal(87m, await Read(host, db => db.ProductStocks.Where(p => p.ProductId == s.Pen).SumAsync(p => p.Quantity)));
        // One unknown customer stops the whole invoice file.
        var wrong = Sheet(["Invoice No", "Date", "Customer", "Product", "Quantity"], ["INV-902", day, "C1", "PEN", "1"], ["INV-903", day, "Nobody", "PEN", "1"]);
        Assert.StartsWith("Nothing imported", (await host.SendAsync(new RunImportCommand(ImportKind.SalesInvoices, wrong, ExistingRecords.Skip, DateTime.Today))).Error);
        Assert.Equal(2, await Read(host, db => db.SalesInvoices.CountAsync()));
        // A minus quantity is that row's mistake in the preview, not a failed check.
        var minus = Sheet(["Invoice No", "Date", "Customer", "Product", "Quantity"], ["INV-904", day, "C1", "PEN", "-2"]);
        Assert.Equal(1, GSeed.Ok(await host.SendAsync(new CheckImportQuery(ImportKind.SalesInvoices, minus, ExistingRecords.Skip))).Errors);
        // A service holds no stock, so a confirmed invoice for one isn't refused as short of it.
        GSeed.Ok(await host.SendAsync(new CreateProductCommand("FIT", "Fitting", SalePrice: 100m, IsService: true)));
        var service = Sheet(["Invoice No", "Date", "Customer", "Product", "Quantity", "Save as"], ["INV-905", day, "C1", "FIT", "1", "Confirmed"]);
        Assert.Equal(1, GSeed.Ok(await host.SendAsync(new CheckImportQuery(ImportKind.SalesInvoices, service, ExistingRecords.Skip))).Ready);

        var bills = Sheet(["Bill No", "Date", "Supplier", "Product", "Quantity", "Rate"],
            ["KM-1", day, "S1", "PEN", "20", "6"], ["KM-1", day, "Karachi Mills", "INK", "4", "30"]);
        Assert.Equal(1, (await CheckThenRunAsync(host, ImportKind.PurchaseInvoices, bills, ready: 2, errors: 0)).Added);
        var bill = await Read(host, db => db.PurchaseInvoices.Select(b => new { b.SupplierBillNumber, b.SubTotal, b.TaxAmount }).SingleAsync());
        Assert.Equal(("KM-1", 240m, 43.2m), (bill.SupplierBillNumber, bill.SubTotal, bill.TaxAmount));
        Assert.Equal(107m, await Read(host, db => db.ProductStocks.Where(p => p.ProductId == s.Pen).SumAsync(p => p.Quantity)));
        var minusBill = Sheet(["Bill No", "Date", "Supplier", "Product", "Quantity"], ["KM-2", day, "S1", "PEN", "-2"]);
        Assert.Equal(1, GSeed.Ok(await host.SendAsync(new CheckImportQuery(ImportKind.PurchaseInvoices, minusBill, ExistingRecords.Skip))).Errors);
        // The template's Sales Tax column is the bill's own tax amount, beside its Sales Tax %.
        var taxed = Sheet(["Bill No", "Date", "Supplier", "Product", "Quantity", "Rate", "Sales Tax %", "Sales Tax"], ["KM-3", day, "S1", "PEN", "10", "6", "", "5"]);
        Assert.EndsWith("sales tax 5.00", GSeed.Ok(await host.SendAsync(new CheckImportQuery(ImportKind.PurchaseInvoices, taxed, ExistingRecords.Skip))).Rows[0].Message);
    }
}
