/*
 * Checks receivables ageing by due date, the open-documents list and the list of documents with
 * payments. It uses two GSeed sales, one of today and one 45 days old, and a partial receipt on
 * the old one.
 */
using Lornelor.Application.Features.Reporting;
using Lornelor.Application.Features.Sales;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class AgeingTests
{
    [Fact]
    public async Task Receivables_age_by_due_date_and_open_documents_show_what_is_unpaid()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        var fresh = await s.SellAsync(host, DateTime.Today);                       // due in 30 days
        var old = await s.SellAsync(host, DateTime.Today.AddDays(-45), 5, 1);     // 100.00, due 15 days ago
        // 40 of the old invoice's 100 is received, which leaves 60 open.
        var receipt = await host.SendAsync(new CreateCustomerReceiptCommand(s.Customer, 40m, old.Id, Date: DateTime.Today));
        Assert.True(receipt.IsSuccess, receipt.Error);

        var row = (await host.SendAsync(new GetArAgingQuery())).Value.Single();
        // The fresh sale's 200 is not yet due, so it is current. The old invoice's remaining 60 is
        // 15 days past due and falls in the 1–30 bucket. 200 + 60 = 260.
        Assert.Equal(("C1", 200m, 60m, 0m, 260m), (row.Code, row.Current, row.Days1To30, row.Days31To60, row.Total));
        // As of the day before the old invoice fell due, everything is current.
        var earlier = (await host.SendAsync(new GetArAgingQuery(DateTime.Today.AddDays(-16)))).Value.Single();
        // The fresh sale is dated today, after this as-of day, so only the old invoice's 60
        // counts.
        Assert.Equal((60m, 60m), (earlier.Current, earlier.Total));
        // No purchases were entered, so payables ageing has no rows.
        Assert.Empty((await host.SendAsync(new GetApAgingQuery())).Value);

        var open = (await host.SendAsync(new GetOpenDocumentsQuery(Sale: true))).Value;
        Assert.Equal(2, open.Count);
        var overdue = (await host.SendAsync(new GetOpenDocumentsQuery(Sale: true, OverdueOnly: true))).Value.Single();
        // The old invoice is due 15 days ago, with a total of 100 and 40 paid.
        Assert.Equal((old.InvoiceNumber, 15, 100m, 40m), (overdue.Number, overdue.DaysOverdue, overdue.Total, overdue.Paid));

        var withPayments = (await host.SendAsync(new GetDocumentsWithPaymentsQuery(Sale: true))).Value;
        var paid = withPayments.Single(d => d.DocumentId == old.Id);
        Assert.Equal((60m, 40m), (paid.Balance, paid.Payments.Sum(p => p.Amount)));
        // Only a document with at least one payment appears in this list.
        Assert.DoesNotContain(withPayments, d => d.DocumentId == fresh.Id);   // nothing paid on it
    }
}
