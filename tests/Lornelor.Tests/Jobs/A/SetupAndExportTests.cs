/*
 * Tests the setup checklist, sample data and data export on a freshly signed-up business. Sample
 * data can be added once, then removed; each sample record is either deleted or reported as kept.
 * Export returns a named list as columns and rows of strings. Lists kept by month need a month,
 * taken here from GetDataExportSpanQuery.
 */
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Company.Queries;
using Lornelor.Application.Features.Sales;
using Lornelor.Application.Features.Setup;
using Xunit;

namespace Lornelor.Tests.Jobs.A;

public class SetupAndExportTests
{
    [Fact]
    public async Task Checklist_and_sample_data_added_then_removed()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();

        var steps = (await host.SendAsync(new GetSetupChecklistQuery())).Value;
        Assert.NotEmpty(steps);
        Assert.Contains(steps, s => !s.Done);
        Assert.False(await host.SendAsync(new IsSetupCompleteQuery()));

        // Before anything is added, the state reports that sample data can be added and none is
        // present.
        Assert.Equal(new SampleDataStateDto(true, false), (await host.SendAsync(new GetSampleDataStateQuery())).Value);
        var added = await host.SendAsync(new AddSampleDataCommand());
        Assert.True(added.IsSuccess, added.Error);
        Assert.True(added.Value > 4);
        Assert.Equal(new SampleDataStateDto(false, true), (await host.SendAsync(new GetSampleDataStateQuery())).Value);
        // A second add is refused while sample data is present.
        Assert.True((await host.SendAsync(new AddSampleDataCommand())).IsFailure);

        var customers = (await host.SendAsync(new GetDataExportQuery("customers"))).Value;
        Assert.Contains(customers.Rows, r => r.Any(v => v.StartsWith("Ayesha Traders")));

        var removed = await host.SendAsync(new RemoveSampleDataCommand());
        Assert.True(removed.IsSuccess, removed.Error);
        // Every sample record is either removed or listed as kept, so the two counts add up to the
        // number added.
        Assert.Equal(added.Value, removed.Value.Removed + removed.Value.Kept.Count);
        Assert.False((await host.SendAsync(new GetSampleDataStateQuery())).Value.HasSample);
    }

    [Fact]
    public async Task Data_export_gives_real_rows_by_month()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        var invoice = (await host.SendAsync(new CreateSalesInvoiceCommand(null, "Walk-in Customer", 1500m, "Repair work"))).Value;
        await host.SendAsync(new CreateSalesInvoiceCommand(null, "Bilal Stores", 900m, "Fittings"));

        var span = (await host.SendAsync(new GetDataExportSpanQuery())).Value;
        Assert.NotNull(span.FirstMonth);
        var month = span.LastMonth!.Value;
        var page = (await host.SendAsync(new GetDataExportQuery("sales-invoices", month))).Value;
        // Both invoices were made today, so both fall in the last month of the span.
        Assert.Equal(2, page.Rows.Count);
        Assert.Contains(page.Rows, r => r.Contains(invoice.InvoiceNumber));
        Assert.Contains(page.Columns, c => c == "InvoiceNumber");
        Assert.NotEmpty((await host.SendAsync(new GetDataExportQuery("accounts"))).Value.Rows);
        var journal = (await host.SendAsync(new GetDataExportQuery("journal", month))).Value;
        // The column is found by name; the 1500 invoice's journal entry shows its debit as the
        // text "1500.00".
        Assert.Contains(journal.Rows, r => r[journal.Columns.ToList().IndexOf("TotalDebit")] == "1500.00");

        // An unknown list name is refused. A month-bound list such as sales invoices needs a
        // month, while "accounts" doesn't.
        Assert.Equal("There is no such list to download.", (await host.SendAsync(new GetDataExportQuery("secrets"))).Error);
        Assert.Equal("Say which month.", (await host.SendAsync(new GetDataExportQuery("sales-invoices"))).Error);
    }
}
