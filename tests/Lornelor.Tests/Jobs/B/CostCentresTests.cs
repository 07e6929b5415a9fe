/*
 * Covers cost centres: saving them in a parent-child tree, refusing duplicate codes, cycles and
 * reversed dates, and reporting figures from journal lines tagged to a centre. The second test
 * runs a cash-basis profit and loss filtered to one centre and shows that an untagged cash sale
 * stays out of it.
 */
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.CostCentres;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Enums;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class CostCentresTests
{
    [Fact]
    public async Task Centres_are_saved_nested_and_show_the_year_figures_tagged_to_them()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        var north = await Ok(host.SendAsync(new SaveCostCentreCommand(null, "N", "North", AnnualBudget: 100m)));
        var lahore = await Ok(host.SendAsync(new SaveCostCentreCommand(null, "N-LHR", "Lahore", ParentId: north)));
        // Codes must be unique, and a centre cannot be placed under its own child: Lahore already
        // sits under North.
        Assert.Contains("already used", await Refused(host.SendAsync(new SaveCostCentreCommand(null, "N", "Again"))));
        Assert.Contains("under itself", await Refused(host.SendAsync(new SaveCostCentreCommand(north, "N", "North", ParentId: lahore))));
        Assert.Contains("end date", await Refused(host.SendAsync(new SaveCostCentreCommand(null, "S", "South", StartDate: Day, EndDate: Day.AddDays(-1)))));
        // Saving Lahore again with IsActive false deactivates it, which later keeps it out of the
        // ActiveOnly list.
        await Ok(host.SendAsync(new SaveCostCentreCommand(lahore, "N-LHR", "Lahore", IsActive: false)));

        // The two lines built with new(...) carry north as their last value, while the Dr line
        // gives no centre, so North sees 400 of income and 150 of expenses.
        await JournalAsync(host, DateTime.Today, "North costs", new("6101002", 150m, 0m, null, north), new("4101001", 0m, 400m, null, north), Dr("1101001", 250m));

        var all = await Ok(host.SendAsync(new GetCostCentresQuery(WithFigures: true)));
        var row = all.Single(c => c.Id == north);
        // Net is 400 - 150 = 250, and the figures exceed the annual budget of 100, so OverBudget
        // is true.
        Assert.Equal((400m, 150m, 250m, true), (row.Income, row.Expenses, row.Net, row.OverBudget));
        Assert.Equal([north], (await Ok(host.SendAsync(new GetCostCentresQuery(ActiveOnly: true)))).Select(c => c.Id));
    }

    [Fact]
    public async Task A_centre_profit_on_cash_basis_leaves_out_paid_sales_not_tagged_to_it()
    {
        await using var host = new TestHost();
        var (warehouse, supplier, customer, tiles) = await TradingAsync(host);
        await Ok(host.SendAsync(new CreatePurchaseInvoiceCommand(supplier, [new DocumentLineInput(tiles, 10m, 100m)], WarehouseId: warehouse, Date: Day)));
        // A cash sale of 4 at 250 is posted with no cost centre.
        await Ok(host.SendAsync(new CreateFullSalesInvoiceCommand(customer, warehouse, [new DocumentLineInput(tiles, 4m, 250m)], InvoiceDate: Day, PaymentMode: InvoicePaymentMode.Cash)));
        var north = await Ok(host.SendAsync(new SaveCostCentreCommand(null, "N", "North")));
        await JournalAsync(host, Day, "North rent", new("6101002", 150m, 0m, null, north), Cr("3101001", 150m));

        var report = await Ok(host.SendAsync(new GetFinancialReportQuery(FinancialReportKind.ProfitAndLoss, Day.AddDays(-1), Day,
            new ReportOptions(CostCentreId: north, CashBasis: true))));
        // The report's last row shows only North's rent, -150, and there is no 4101001 row,
        // because the cash sale was not tagged to North.
        Assert.Equal((-150m, false), (report.Rows.Last().Values[0], report.Rows.Any(r => r.Code == "4101001")));
    }
}
