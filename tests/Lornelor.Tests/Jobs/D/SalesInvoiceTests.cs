/*
 * Runs sales invoices through their life cycle: issuing, voiding, drafts, replacement, cash
 * editing, permission and approval rules, unpaid counts, quick invoices and list queries. Results
 * are checked through stock, balance and per-account book sums. The default Invoice() sells 10 tea
 * and 5 sugar at 100 and 200 for 2000, against seeded stock of 50 tea and 20 sugar. Drafts touch
 * neither stock nor books until the same update command issues them, and replacing an invoice
 * keeps its number.
 */
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.D.SalesShop;

namespace Lornelor.Tests.Jobs.D;

public class SalesInvoiceTests
{
    [Fact]
    public async Task Invoice_issues_with_stock_books_and_balance_then_voids_back()
    {
        await using var shop = await OpenAsync();

        // A line of nought is refused and leaves nothing behind.
        var bad = await shop.Send(shop.Invoice() with { Lines = [new DocumentLineInput(shop.Tea, 0, 100), new DocumentLineInput(shop.Sugar, 5, 200)] });
        // The whole invoice is refused, including the valid sugar line.
        Assert.Equal("Line quantity must be greater than zero.", bad.Error);

        // 1,000 + 1,000 less 10% = 1,800, plus 18% tax 324 = 2,124.
        var issued = Ok(await shop.Send(shop.Invoice(discountPercent: 10, taxPercent: 18)));
        Assert.Equal(2124m, issued.TotalAmount);
        Assert.Equal(DocumentStatus.Posted, issued.Status);
        // 50 − 10 tea = 40, then 20 − 5 sugar = 15.
        Assert.Equal(40m, await shop.StockAsync(shop.Tea));
        Assert.Equal(15m, await shop.StockAsync(shop.Sugar));
        Assert.Equal(2124m, await shop.BalanceAsync());
        var books = await shop.BooksAsync(issued.Id);
        Assert.Equal(0m, books.Values.Sum());
        Assert.Equal(2124m, books["1103001"]);
        Assert.Equal(-324m, books["2102001"]);
        // 10 tea × 60 + 5 sugar × 150 = 1350.
        Assert.Equal(600m + 750m, books["5101005"]);
        Assert.Equal(-1350m, books["1104001"]);
        // Revenue keys beginning with '4' net to −1800, the discounted amount before tax.
        Assert.Equal(-1800m, books.Where(b => b.Key.StartsWith('4')).Sum(b => b.Value));
        // The stored CostOfGoodsSold matches the 1350 moved in the books.
        Assert.Equal(1350m, await shop.Db(db => db.SalesInvoices.Where(i => i.Id == issued.Id).Select(i => i.CostOfGoodsSold).SingleAsync()));

        var list = Ok(await shop.Send(new GetSalesInvoicesQuery()));
        Assert.Equal(issued.InvoiceNumber, Assert.Single(list.Items).InvoiceNumber);
        // The last rate recorded for this customer and tea is 100.
        Assert.Equal(100m, Ok(await shop.Send(new GetLastRateQuery(true, shop.Customer, shop.Tea)))!.Rate);

        var voided = Ok(await shop.Send(new VoidSalesInvoiceCommand(issued.Id, "Wrong customer")));
        Assert.Equal(DocumentStatus.Cancelled, voided.Status);
        Assert.Equal(50m, await shop.StockAsync(shop.Tea));
        Assert.Equal(20m, await shop.StockAsync(shop.Sugar));
        Assert.All((await shop.BooksAsync(issued.Id)).Values, v => Assert.Equal(0m, v));
        Assert.Equal(0m, await shop.BalanceAsync());
        // A second void of the same invoice fails.
        Assert.False((await shop.Send(new VoidSalesInvoiceCommand(issued.Id))).IsSuccess);

        // Once its month is closed, an invoice is not voided: the reversal would land in the closed month.
        var old = Ok(await shop.Send(shop.Invoice() with { InvoiceDate = DateTime.Today.AddMonths(-1) }));
        Ok(await shop.Send(new Lornelor.Application.Features.Accounting.SetMonthClosingCommand(old.InvoiceDate, false)));
        Assert.Contains("is closed", (await shop.Send(new VoidSalesInvoiceCommand(old.Id, ReversalDate: old.InvoiceDate))).Error);
    }

    [Fact]
    public async Task Draft_is_saved_updated_issued_by_update_and_another_discarded_then_replaced_and_exported()
    {
        await using var shop = await OpenAsync();
        var draft = Ok(await shop.Send(shop.Invoice(draft: true)));
        // The draft holds no stock: tea stays at 50.
        Assert.Equal((DocumentStatus.Draft, 50m), (draft.Status, await shop.StockAsync(shop.Tea)));
        Assert.Empty(await shop.BooksAsync(draft.Id));
        Assert.Equal(1, Ok(await shop.Send(new GetSalesInvoiceCountsQuery())).Draft);

        // Edited to one line of 3 tea and kept as a draft; then confirmed by the same update.
        var update = new UpdateFullSalesInvoiceDraftCommand(draft.Id, shop.Customer, shop.Warehouse, [new DocumentLineInput(shop.Tea, 3, 110)]);
        // 3 × 110 = 330, with no tax or discount given.
        Assert.Equal(330m, Ok(await shop.Send(update)).TotalAmount);
        Assert.Equal(110m, Assert.Single(Ok(await shop.Send(new GetSalesInvoiceDraftQuery(draft.Id))).Lines).UnitPrice);
        // The same command with SaveAsDraft off issues it: tea 50 − 3 = 47 and a balance of 330.
        var issued = Ok(await shop.Send(update with { SaveAsDraft = false }));
        Assert.Equal((DocumentStatus.Posted, 47m, 330m), (issued.Status, await shop.StockAsync(shop.Tea), await shop.BalanceAsync()));

        var other = Ok(await shop.Send(shop.Invoice(draft: true)));
        Ok(await shop.Send(new DiscardSalesInvoiceDraftCommand(other.Id)));
        // Only drafts can be discarded; an issued invoice is refused.
        Assert.False((await shop.Send(new DiscardSalesInvoiceDraftCommand(issued.Id))).IsSuccess);

        // Replaced by 5 sugar: the old goods come back, the new go out, under the same number.
        var replaced = Ok(await shop.Send(new ReplaceSalesInvoiceCommand(issued.Id,
            new CreateFullSalesInvoiceCommand(shop.Customer, shop.Warehouse, [new DocumentLineInput(shop.Sugar, 5, 200)]))));
        Assert.Equal((issued.InvoiceNumber, 1000m), (replaced.InvoiceNumber, replaced.TotalAmount));
        // Tea returns to 50 and sugar drops to 15; the balance is the new 1000, not 330 + 1000.
        Assert.Equal((50m, 15m, 1000m), (await shop.StockAsync(shop.Tea), await shop.StockAsync(shop.Sugar), await shop.BalanceAsync()));

        var export = Ok(await shop.Send(new ExportSalesInvoicesQuery(Status: DocumentStatus.Posted)));
        // Only the replaced invoice is exported as posted.
        Assert.Equal(1, export.RowCount);
        Assert.Contains(replaced.InvoiceNumber, export.CsvContent);
    }

    [Fact]
    public async Task Cash_invoice_is_edited_as_cash_and_the_till_follows_the_new_total()
    {
        await using var shop = await OpenAsync();
        var cash = Ok(await shop.Send(shop.Invoice() with { PaymentMode = InvoicePaymentMode.Cash }));
        var edited = Ok(await shop.Send(new ReplaceSalesInvoiceCommand(cash.Id,
            shop.Invoice() with { Lines = [new DocumentLineInput(shop.Tea, 5, 100)], PaymentMode = InvoicePaymentMode.Cash })));
        // Paid in cash, the edited invoice leaves nothing due and no customer balance.
        Assert.Equal((500m, 0m, 0m), (edited.TotalAmount, edited.BalanceDue, await shop.BalanceAsync()));
        // The original's key nets to 0 and the edited invoice posts the new 500.
        Assert.Equal((0m, 500m), ((await shop.BooksAsync(cash.Id))["1101001"], (await shop.BooksAsync(edited.Id))["1101001"]));
    }

    [Fact]
    public async Task Cashier_under_an_invoice_rule_may_not_edit_or_void_and_issuing_a_draft_waits()
    {
        await using var shop = await OpenAsync();
        var options = Ok(await shop.Send(new GetCompanyOptionsQuery()));
        Ok(await shop.Send(new SaveCompanyOptionsCommand(options with { VoucherApprovalRules =
            [new(VoucherKind.Receipt, true, true, [new(0m, null)], "sales-invoice")] })));
        var issued = Ok(await shop.Send(shop.Invoice()));
        Ok(await shop.Send(new CreateUserCommand("till", "Till Clerk", "till@example.com", "Till#2024", UserRole.Cashier)));
        await shop.Host.SignInAsync("till", "Till#2024");
        Assert.Equal("You do not have permission to edit invoices.",
            (await shop.Send(new ReplaceSalesInvoiceCommand(issued.Id, shop.Invoice()))).Error);
        Assert.Equal("You do not have permission to cancel invoices.", (await shop.Send(new VoidSalesInvoiceCommand(issued.Id))).Error);
        var draft = Ok(await shop.Send(shop.Invoice(draft: true)));
        var issue = await shop.Send(new UpdateFullSalesInvoiceDraftCommand(draft.Id, shop.Customer, shop.Warehouse, [new DocumentLineInput(shop.Tea, 10, 100)], SaveAsDraft: false));
        // Issuing a draft under the rule is held for approval rather than refused outright.
        Assert.StartsWith("Sent for approval: New sales invoice", issue.Error);
    }

    [Fact]
    public async Task Part_paid_invoice_is_counted_on_the_unpaid_tab_it_is_listed_on()
    {
        await using var shop = await OpenAsync();
        var issued = Ok(await shop.Send(shop.Invoice()));
        // Only 500 of 2000 is paid, so the invoice stays under unpaid.
        Ok(await shop.Send(new CreateCustomerReceiptCommand(shop.Customer, 500, issued.Id)));
        var counts = Ok(await shop.Send(new GetSalesInvoiceCountsQuery()));
        Assert.Equal((1, 0), (counts.Unpaid, counts.Paid));
        Assert.Equal(1, Ok(await shop.Send(new GetSalesInvoicesQuery(Filter: InvoiceListFilter.Unpaid))).TotalCount);
    }

    [Fact]
    public async Task Quick_draft_is_edited_and_issued_and_the_invoice_lists_follow()
    {
        await using var shop = await OpenAsync();
        var other = Ok(await shop.Send(new CreateCustomerCommand("", "Bilal Stores")));
        var quick = Ok(await shop.Send(new CreateSalesInvoiceCommand(shop.Customer, "", 500, "Repair", SaveAsDraft: true)));
        var older = Ok(await shop.Send(shop.Invoice() with { InvoiceDate = DateTime.Today.AddDays(-1) }));
        var today = Ok(await shop.Send(shop.Invoice()));

        // Moved to the other customer and kept as a draft: nothing on the books or the balance yet.
        var edit = new UpdateQuickSalesInvoiceDraftCommand(quick.Id, other, 750, " Repair and service ");
        var saved = Ok(await shop.Send(edit));
        // A quick draft takes the new customer and total; the customer balance stays untouched.
        Assert.Equal((DocumentStatus.Draft, 750m, "Bilal Stores", "Draft updated."), (saved.Status, saved.TotalAmount, saved.CustomerName, saved.FbrPostMessage));
        Assert.Equal(0m, await shop.BalanceAsync(other));
        Assert.Empty(await shop.BooksAsync(quick.Id));

        // Issued by the same update, on account: the new total goes on the balance and into the books.
        var issued = Ok(await shop.Send(edit with { SaveAsDraft = false }));
        // An issued quick invoice reads Confirmed, whereas issued full invoices read Posted.
        Assert.Equal((DocumentStatus.Confirmed, 750m), (issued.Status, await shop.BalanceAsync(other)));
        var books = await shop.BooksAsync(quick.Id);
        // No tax, so the 750 sits entirely between these two keys.
        Assert.Equal((750m, -750m), (books["1103001"], books["4101001"]));
        // Once issued, the draft update command is refused.
        Assert.Equal("Only draft invoices can be updated.", (await shop.Send(edit)).Error);

        // The sequence runs oldest first, keeps the voided one and leaves out the line-less quick invoice.
        Ok(await shop.Send(new VoidSalesInvoiceCommand(older.Id, "Duplicate")));
        var steps = Ok(await shop.Send(new GetSalesInvoiceSequenceQuery()));
        Assert.Equal(new[] { (older.Id, DocumentStatus.Cancelled), (today.Id, DocumentStatus.Posted) }, steps.Select(s => (s.Id, s.Status)));

        // Recent: newest first (same day: the later made first), voided left out, capped at the limit.
        Assert.Equal(new[] { today.Id, quick.Id }, Ok(await shop.Send(new GetRecentInvoicesQuery())).Select(r => r.Id));
        // A limit of 1 keeps only the newest.
        Assert.Equal(today.Id, Assert.Single(Ok(await shop.Send(new GetRecentInvoicesQuery(1)))).Id);

        var filters = Ok(await shop.Send(new GetInvoiceFilterOptionsQuery()));
        // Both customers are listed, the seeded one first.
        Assert.Equal(new[] { (shop.Customer.ToString(), "Ali Traders"), (other.ToString(), "Bilal Stores") }, filters.Customers.Select(c => (Guid.Parse(c.Id).ToString(), c.Name)));
        // Sellers: the quick invoice keeps the owner's username, the full ones the owner's id; both read as "owner".
        Assert.Equal(("owner", "owner"), (Assert.Single(filters.Sellers).Id, filters.Sellers[0].Name));
        // Filtering by the username counts 2 invoices.
        Assert.Equal(2, Ok(await shop.Send(new GetSalesInvoicesQuery(SellerUsername: "owner"))).TotalCount);
        // The CSV carries the seller's display name as a field.
        Assert.Contains(",Owner Name,", Ok(await shop.Send(new ExportSalesInvoicesQuery(SellerUsername: "owner"))).CsvContent);
    }
}
