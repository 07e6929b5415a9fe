/*
 * Checks that reports built from posted journals agree with one another and with the entries
 * behind them. The main test posts a sample year on Day and compares the trial balance, profit and
 * loss, and balance sheet. It also runs every report kind against every compare mode and checks
 * the equity statement and the order of the activity trial balance. It saves a custom statement
 * layout and reads profit after a year close. The smaller tests each post a few entries to check
 * one sign or grouping rule: purchase returns, sales returns, stock value, payables by supplier
 * and tax totals.
 */
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Purchases;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class FinancialStatementsTests
{
    [Fact]
    public async Task Trial_balance_profit_and_loss_and_balance_sheet_agree_with_the_journals()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        // Everything the sample posts is dated Day, which the undated and dated trial balances
        // below rely on.
        await SampleYearAsync(host, Day);

        var tb = await Ok(host.SendAsync(new GetTrialBalanceQuery()));
        Assert.Equal(1500m, tb.Sum(l => l.Debit));
        Assert.Equal(tb.Sum(l => l.Debit), tb.Sum(l => l.Credit));
        // With no entries after Day, the undated trial balance matches the one up to Day. The day
        // before has no entries, so it is empty.
        Assert.Equal(tb, await Ok(host.SendAsync(new GetTrialBalanceQuery(Day))));
        Assert.Empty(await Ok(host.SendAsync(new GetTrialBalanceQuery(Day.AddDays(-1)))));

        var pl = await Ok(host.SendAsync(new GetProfitAndLossQuery(Day, Day)));
        // Sales of 500 less the sample's expenses leave a profit of 100, so the expenses come to
        // 400.
        Assert.Equal(100m, pl.Single(l => l.Label == "Net Profit / Loss").Amount);
        Assert.Equal(500m, pl.Single(l => l.Label.StartsWith("4101001")).Amount);

        // Assets less what is owed to others leave the capital plus the year's profit.
        var bs = await Ok(host.SendAsync(new GetBalanceSheetQuery(Day)));
        Assert.Equal(1100m, bs.Where(l => l.Label.StartsWith("Asset")).Sum(l => l.Amount));
        // Assets of 1,100 with no liabilities equal equity of 1,000 plus the 100 profit not yet
        // closed into it.
        Assert.Equal(1000m, bs.Where(l => l.Label.StartsWith("Equity")).Sum(l => l.Amount));

        // Nine kind and compare pairs over the last thirty days each have to balance and produce
        // rows. The message names the pair that fails.
        foreach (var kind in new[] { FinancialReportKind.TrialBalance, FinancialReportKind.ProfitAndLoss, FinancialReportKind.BalanceSheet })
        foreach (var compare in new[] { CompareMode.None, CompareMode.PreviousPeriod, CompareMode.Monthly })
        {
            var report = await Ok(host.SendAsync(new GetFinancialReportQuery(kind, Day.AddDays(-30), Day, new ReportOptions(Compare: compare))));
            Assert.True(report.IsBalanced, $"{kind} {compare}");
            Assert.NotEmpty(report.Rows);
        }
        // The changes in equity close on the balance sheet's capital plus the profit not yet closed.
        var equity = await Ok(host.SendAsync(new GetFinancialReportQuery(FinancialReportKind.EquityStatement, Day.AddDays(-30), Day)));
        // The fifth value of the last row is 1,000 capital plus 100 profit.
        Assert.Equal(1100m, equity.Rows[^1].Values[4]);
        // The activity trial balance walks the chart in code order, as the closing one does.
        var activity = await Ok(host.SendAsync(new GetFinancialReportQuery(FinancialReportKind.TrialBalance, Day.AddDays(-30), Day, new ReportOptions(TrialBalanceMode.Activity))));
        var codes = activity.Rows.Where(r => r.Code != null).Select(r => r.Code).ToList();
        // Rows without a code are left out, and the remaining account codes must already be in
        // ordinal order.
        Assert.Equal(codes.Order(StringComparer.Ordinal), codes);

        // The layout has two account lines keyed S and E and a Sum line whose formula combines
        // those keys.
        var layout = new StatementLayout
        {
            Name = "Short statement", Kind = nameof(FinancialReportKind.ProfitAndLoss),
            Lines = [new() { Key = "S", Caption = "Sales", Type = StatementLineType.Accounts, Codes = "4101" },
                     new() { Key = "E", Caption = "Expenses", Type = StatementLineType.Accounts, Codes = "6" },
                     new() { Key = "N", Caption = "Net", Type = StatementLineType.Sum, Formula = "S-E" }],
        };
        Assert.True((await host.SendAsync(new SaveStatementSetupCommand([layout], "Owner", "Auditor", []))).IsSuccess);
        // The saved layout is stored in the company's settings JSON, where its name can be found.
        Assert.Contains("Short statement", await ReadAsync(host, db => db.Companies.Select(c => c.SettingsJson).SingleAsync()));
        var bad = layout with { Lines = [.. layout.Lines.Take(2), new() { Caption = "Net", Type = StatementLineType.Sum, Formula = "S-X" }] };
        // The bad layout's formula refers to X, which is not the key of any line above the Sum
        // line, so the save is refused.
        Assert.Contains("isn't a line above it", (await host.SendAsync(new SaveStatementSetupCommand([bad], "Owner", "Auditor", []))).Error);

        // After the year is closed, its profit and loss still reads the year's trade.
        await Ok(host.SendAsync(new CloseFinancialYearCommand(DateTime.Today.AddDays(-1))));
        // The year is closed up to yesterday. The last P&L row for Day through today still shows
        // the 100 earned on Day.
        Assert.Equal(100m, (await Ok(host.SendAsync(new GetProfitAndLossQuery(Day, DateTime.Today)))).Last().Amount);
    }

    [Fact]
    public async Task Profit_and_loss_takes_purchase_returns_off_the_expenses()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        await JournalAsync(host, Day, "Rent", Dr("6101002", 300m), Cr("1101001", 300m));
        await JournalAsync(host, Day, "Goods sent back", Dr("1101001", 50m), Cr("5101003", 50m));

        var pl = await Ok(host.SendAsync(new GetProfitAndLossQuery(Day, Day)));
        // Goods sent back are credited to 5101003 and reduce expenses, showing as -50.
        Assert.Equal(-50m, pl.Single(l => l.Label.StartsWith("5101003")).Amount);
        // Rent of 300 less the 50 return gives a net loss of 250.
        Assert.Equal(-250m, pl.Single(l => l.Label == "Net Profit / Loss").Amount);
    }

    [Fact]
    public async Task Sales_returns_sit_on_the_debit_side_and_come_off_sales_dated_or_not()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        await JournalAsync(host, Day, "Goods back", Dr("4101099", 40m), Cr("1101001", 40m));

        var tb = await Ok(host.SendAsync(new GetTrialBalanceQuery(Day)));
        // A sales return debited to the 4101099 sales account appears on the debit side of the
        // trial balance.
        Assert.Equal((40m, 0m), tb.Where(l => l.AccountCode == "4101099").Select(l => (l.Debit, l.Credit)).Single());
        Assert.Equal(tb, await Ok(host.SendAsync(new GetTrialBalanceQuery())));
        // The undated P&L takes the 40 off sales and shows a net loss of 40.
        Assert.Equal(-40m, (await Ok(host.SendAsync(new GetProfitAndLossQuery()))).Last().Amount);
    }

    [Fact]
    public async Task Inventory_summary_with_no_from_date_counts_every_movement_up_to_the_date()
    {
        await using var host = new TestHost();
        var (warehouse, supplier, _, tiles) = await TradingAsync(host);
        await Ok(host.SendAsync(new CreatePurchaseInvoiceCommand(supplier, [new DocumentLineInput(tiles, 10m, 100m)], Date: Day, WarehouseId: warehouse)));

        var stock = await Ok(host.SendAsync(new GetFinancialReportQuery(FinancialReportKind.InventorySummary, null, Day)));
        // Ten tiles at 100 give a stock value of 1,000 in the sixth value of the total row. There
        // is no from date, so every movement up to Day counts.
        Assert.Equal(1000m, stock.Rows.Single(r => r.Label == "Total stock value").Values[5]);
        Assert.True(stock.IsBalanced);
    }

    [Fact]
    public async Task Payables_summary_shows_each_supplier_at_what_is_owed_on_the_control_account()
    {
        await using var host = new TestHost();
        var (warehouse, supplier, _, tiles) = await TradingAsync(host);
        await Ok(host.SendAsync(new CreatePurchaseInvoiceCommand(supplier, [new DocumentLineInput(tiles, 10m, 100m)], Date: Day, WarehouseId: warehouse)));
        // The test reads the invoice total from the database rather than fixing a figure, since
        // the bill's total is computed by the invoice code.
        var owed = await ReadAsync(host, db => db.PurchaseInvoices.Select(i => i.TotalAmount).SingleAsync());

        var payables = await Ok(host.SendAsync(new GetFinancialReportQuery(FinancialReportKind.GroupSummary, Day, Day,
            AccountId: (await AccountAsync(host, "2101001")).Id)));
        // The supplier's row in the 2101001 group shows the owed total as a negative, credit-side
        // figure in its fourth value.
        Assert.Equal(-owed, payables.Rows.Single(r => r.Label == "Acme Supply").Values[3]);
    }

    [Fact]
    public async Task Tax_summary_shows_tax_owed_and_recoverable_as_positive_totals()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        await JournalAsync(host, Day, "Output tax", Dr("1101001", 300m), Cr("2102001", 300m));
        await JournalAsync(host, Day, "Input tax", Dr("1106001", 100m), Cr("1101001", 100m));

        var tax = await Ok(host.SendAsync(new GetFinancialReportQuery(FinancialReportKind.TaxSummary, Day, Day)));
        // Output tax credited to 2102001 and input tax debited to 1106001 both come out as
        // positive totals.
        Assert.Equal(new decimal?[] { 300m, 100m }, tax.Rows.Where(r => r.Label is "Total tax payable" or "Total recoverable").Select(r => r.Values[3]));
    }
}
