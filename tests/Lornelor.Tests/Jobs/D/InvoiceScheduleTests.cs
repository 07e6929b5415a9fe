/*
 * Exercises sales invoices around reporting to FBR, recurring schedules and due dates, each test
 * on a fresh SalesShop from OpenAsync with Ok unwrapping results. The FBR tests first run
 * PostToFbrSandboxAsync, which stores posting settings, fills in the company's tax and address
 * details and adds a registered buyer, and only then do invoices for that buyer post. Posting
 * stores FBR's invoice number on the invoice, and later batch posts, counts and voiding all depend
 * on that stored number. The other tests drive the recurring-invoice run and the due-date queries
 * from dates set relative to today.
 */
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Company.Commands;
using Lornelor.Application.Features.Company.Queries;
using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.D.SalesShop;

namespace Lornelor.Tests.Jobs.D;

public class InvoiceScheduleTests
{
    // Sets the shop up to post to FBR's sandbox and adds a registered buyer.
    private static async Task<(CompanyDto Company, Guid Buyer)> PostToFbrSandboxAsync(SalesShop shop)
    {
        Ok(await shop.Send(new UpdateFbrSettingsCommand(FbrSettingKeys.SandboxUrlSuggestion, "api-token")));
        // The company is read first so the update can pass its current name, phone, email,
        // currency, tax and numbering values back unchanged.
        var c = Ok(await shop.Send(new GetCompanyQuery()));
        // The empty string is the trading name; the batch test relies on it being blank so the
        // company name is posted instead.
        Ok(await shop.Send(new UpdateCompanyCommand(c.Id, c.Name, "", null, "8885801", null, null, null, c.Phone, null, c.Email, null,
            "12 Mall Road", null, "Lahore", "Punjab", null, "Pakistan", c.CurrencyCode, c.CurrencySymbol, c.DecimalPlaces, c.SalesTaxRatePercent,
            c.ValuationMethod, c.InvoicePrefix, c.InvoiceNumberLength, c.PurchasePrefix, c.QuotationPrefix, c.PaymentPrefix)));
        // The buyer gets a registration type, NTN/CNIC, address and province, and it is the
        // customer every FBR invoice in these tests is made for.
        var buyer = Ok(await shop.Send(new CreateCustomerCommand("", "Noor Mills", Address: "5 Canal Road", NTNCNIC: "2046004",
            Province: "Sindh", RegistrationType: "Registered")));
        return (c, buyer);
    }

    [Fact]
    public async Task Batch_post_to_fbr_stores_the_stand_ins_number_once()
    {
        await using var shop = await OpenAsync();
        var (c, buyer) = await PostToFbrSandboxAsync(shop);
        // A blank trading name posts under the company name; the first line's sale type picks the scenario.
        var invoice = Ok(await shop.Send(shop.Invoice(taxPercent: 18) with { CustomerId = buyer,
            Lines = [new DocumentLineInput(shop.Tea, 10, 100, FbrScenarioId: "Goods at Reduced Rate"), new DocumentLineInput(shop.Sugar, 5, 200)] }));

        // One real id and one random id: the unknown id becomes a single problem message and does
        // not stop the real invoice from posting.
        var batch = Ok(await shop.Send(new PostSalesInvoicesToFbrCommand([invoice.Id, Guid.NewGuid()])));
        Assert.Equal("An invoice wasn't found.", Assert.Single(batch.Problems));
        Assert.Equal(1, batch.Posted);
        // FBR's number is stored on the invoice in the form DI followed by digits.
        var number = await shop.Db(db => db.SalesInvoices.Where(i => i.Id == invoice.Id).Select(i => i.FbrInvoiceNumber).SingleAsync());
        Assert.Matches(@"DI\d+", number);
        // The stored request body shows the scenario and seller name that were sent: "Goods at
        // Reduced Rate" on the first line is expected to give SN005.
        var sent = await shop.Db(db => db.SalesInvoices.Where(i => i.Id == invoice.Id).Select(i => i.FbrInvoiceData).SingleAsync());
        Assert.Contains("\"scenarioId\":\"SN005\"", sent);
        Assert.Contains($"\"sellerBusinessName\":\"{c.Name}\"", sent);
        // Posting the same invoice again posts nothing, since it already holds FBR's number.
        Assert.Equal(0, Ok(await shop.Send(new PostSalesInvoicesToFbrCommand([invoice.Id]))).Posted);
        Assert.Equal(1, Ok(await shop.Send(new GetSalesInvoiceCountsQuery())).PostedToFbr);
        // FBR holds it now: it is corrected with a credit note, not voided.
        Assert.StartsWith($"Invoice {invoice.InvoiceNumber} was reported to FBR", (await shop.Send(new VoidSalesInvoiceCommand(invoice.Id))).Error);
    }

    [Fact]
    public async Task Invoice_fbr_accepted_keeps_fbr_number_when_its_books_fail()
    {
        await using var shop = await OpenAsync();
        var (_, buyer) = await PostToFbrSandboxAsync(shop);
        // Freight is booked to an account taken out of the chart afterwards, so the invoice's books can't post.
        await shop.SetFeaturesAsync(f => f with { BillChargeList = [new BillChargeDefinition { Name = "Freight", AccountCode = "4201004" }] });
        // The account's id is looked up by code so it can be deleted after the freight charge was
        // set up to use it.
        var freight = await shop.Db(db => db.ChartOfAccounts.Where(a => a.Code == "4201004").Select(a => a.Id).SingleAsync());
        Ok(await shop.Send(new DeleteAccountCommand(freight)));

        var line = new DocumentLineInput(shop.Tea, 10, 100);
        var sn001 = new FbrInvoiceOptions("SN001");
        // The FBR line mirrors the document line: 10 units worth 1000 at 18%, so 1000 × 0.18 = 180
        // tax.
        FbrLineItemInput[] fbr = [new("0902.1000", "Green Tea Box", "18%", "Numbers, pieces, units", 10, 1000, 0, 180, 0, 0, 0, "", 0, 0, "Goods at standard rate (default)", "")];
        var extras = new SalesInvoiceExtrasInput(Charges: [new InvoiceChargeInput("Freight", 250)]);
        // The draft is saved without the freight charge, so it saves even with the account gone.
        var draft = Ok(await shop.Send(new CreateFullSalesInvoiceCommand(buyer, shop.Warehouse, [line], SaveAsDraft: true)));

        // Creating an issued invoice with the freight charge fails on the deleted account, and the
        // exception's message names it.
        Assert.Contains("4201004", (await Assert.ThrowsAnyAsync<DomainException>(() => shop.Send(new CreateFullSalesInvoiceCommand(buyer, shop.Warehouse,
            [line], SalesTaxPercent: 18, PostToFbr: true, FbrOptions: sn001, FbrLines: fbr, Extras: extras)))).Message);
        // Turning the draft into an issued invoice with the same charge fails the same way.
        Assert.Contains("4201004", (await Assert.ThrowsAnyAsync<DomainException>(() => shop.Send(new UpdateFullSalesInvoiceDraftCommand(draft.Id, buyer, shop.Warehouse,
            [line], SalesTaxPercent: 18, PostToFbr: true, FbrOptions: sn001, FbrLines: fbr, SaveAsDraft: false, Extras: extras)))).Message);
        // FBR took both: each stored invoice carries FBR's number, so a batch post doesn't send them again.
        var saved = await shop.Db(db => db.SalesInvoices.Where(i => i.CustomerId == buyer).ToListAsync());
        // Two invoices remain, the updated draft and the created one, both stored despite the
        // exceptions.
        Assert.Equal(2, saved.Count);
        Assert.All(saved, i => Assert.Matches(@"DI\d+", i.FbrInvoiceNumber));
        Assert.Equal(0, Ok(await shop.Send(new PostSalesInvoicesToFbrCommand(saved.Select(i => i.Id).ToList()))).Posted);
    }

    [Fact]
    public async Task Recurring_invoice_makes_one_draft_per_due_date()
    {
        await using var shop = await OpenAsync();
        // Issued a week ago, weekly: due again today. A voided one makes no more.
        var weekly = shop.Invoice() with
        {
            InvoiceDate = DateTime.Today.AddDays(-7), Recurring = new RecurringInvoiceInput(true, RecurringFrequency.Weekly, NextRunOn: DateTime.Today),
        };
        Ok(await shop.Send(weekly));
        // A second copy is issued and voided straight away, so its schedule should make nothing.
        Ok(await shop.Send(new VoidSalesInvoiceCommand(Ok(await shop.Send(weekly)).Id)));

        // Only the first invoice's schedule is due, giving one draft and no confirmed invoices.
        var run = Ok(await shop.Send(new ProcessDueRecurringInvoicesCommand()));
        Assert.Equal((1, 0), (run.DraftCount, run.ConfirmedCount));
        // Running again the same day makes nothing, since the schedule's next date has moved on.
        Assert.Equal(0, Ok(await shop.Send(new ProcessDueRecurringInvoicesCommand())).TotalCount);
        var made = await shop.Db(db => db.SalesInvoices.SingleAsync(i => i.InvoiceNumber == run.InvoiceNumbers[0]));
        Assert.Equal((DocumentStatus.Draft, 2000m), (made.Status, made.TotalAmount));
        // The one schedule still active now runs seven days from today.
        Assert.Equal(DateTime.Today.AddDays(7), await shop.Db(db => db.RecurringInvoiceSchedules.Where(s => s.IsActive).Select(s => s.NextRunOn).SingleAsync()));
    }

    [Fact]
    public async Task Dues_list_what_is_due_today_and_soon_and_reminders_need_a_due_date()
    {
        await using var shop = await OpenAsync();
        // Three invoices: one due today, one due in three days, and one with no due date.
        var today = Ok(await shop.Send(shop.Invoice() with { DueDate = DateTime.Today }));
        var soon = Ok(await shop.Send(shop.Invoice() with { DueDate = DateTime.Today.AddDays(3) }));
        var none = Ok(await shop.Send(shop.Invoice()));

        Assert.Equal(today.Id, Assert.Single(Ok(await shop.Send(new GetInvoicesDueTodayQuery()))).Id);
        // The upcoming list has today's invoice before the one due in three days and leaves out
        // the one without a due date.
        Assert.Equal([today.Id, soon.Id], Ok(await shop.Send(new GetUpcomingDueInvoicesQuery())).Select(i => i.Id));
        var summary = Ok(await shop.Send(new GetInvoiceDueSummaryQuery()));
        // Nothing fell due before today, so the overdue count is 0.
        Assert.Equal((1, 0), (summary.DueTodayCount, summary.OverdueCount));

        // A reminder for an invoice with a due date returns a non-empty string.
        Assert.False(string.IsNullOrEmpty(Ok(await shop.Send(new ScheduleInvoiceReminderCommand(soon.Id)))));
        Assert.Equal("This invoice has no due date.", (await shop.Send(new ScheduleInvoiceReminderCommand(none.Id))).Error);
        Ok(await shop.Send(new VoidSalesInvoiceCommand(soon.Id)));
        // Once voided, the invoice is reported as not found for reminders.
        Assert.Equal("Invoice not found.", (await shop.Send(new ScheduleInvoiceReminderCommand(soon.Id))).Error);
    }
}
