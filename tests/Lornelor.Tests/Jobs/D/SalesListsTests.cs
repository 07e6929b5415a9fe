/*
 * Tests, on a fresh SalesShop each time, three sales features: price lists and schemes setting the
 * terms a customer gets, a lead moving from open to won, and a pending charge waiting until an
 * invoice bills it. Each test sends commands and queries through the shop and checks both the
 * returned values and the exact error text given for bad input.
 */
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Entities;
using Xunit;
using static Lornelor.Tests.Jobs.D.SalesShop;

namespace Lornelor.Tests.Jobs.D;

public class SalesListsTests
{
    [Fact]
    public async Task Price_list_and_scheme_change_the_terms_a_customer_gets()
    {
        // Each test gets its own host and data, and await using disposes the host when the test
        // ends.
        await using var shop = await OpenAsync();
        // A second customer left off the price list, so the terms query for this customer can show
        // that list prices reach only the customers assigned to the list.
        var other = Ok(await shop.Send(new CreateCustomerCommand("", "Bilal Store")));
        // A list with a name and a customer but no items is still rejected.
        Assert.Equal("Add the items and their prices.", (await shop.Send(new SavePriceListCommand(null, "Wholesale", true, null, null, [], [shop.Customer]))).Error);

        // Valid from yesterday to thirty days ahead, so today's terms query falls inside the
        // window.
        var list = Ok(await shop.Send(new SavePriceListCommand(null, "Wholesale", true, DateTime.Today.AddDays(-1), DateTime.Today.AddDays(30),
            [new PriceListItem(shop.Tea, "", "Green Tea Box", 90), new PriceListItem(shop.Sugar, "", "Sugar Bag", 185)], [shop.Customer])));
        Assert.Equal(2, Assert.Single(Ok(await shop.Send(new GetPriceListsQuery()))).Items.Count);
        // A buy-ten-get-one scheme on tea; the next call, with a buy count of zero, is the one
        // that fails.
        var scheme = Ok(await shop.Send(new SaveSalesSchemeCommand(null, "Tea 10+1", true, null, null, shop.Tea, null,
            SchemeKind.BuyXGetY, 0, 10, 1, 0, [])));
        Assert.Equal("Enter how many to buy and how many are free.", (await shop.Send(new SaveSalesSchemeCommand(null, "Bad", true, null, null, shop.Tea, null,
            SchemeKind.BuyXGetY, 0, 0, 1, 0, []))).Error);
        // A percentage scheme at 150 is outside the allowed range.
        Assert.Equal("The percentage off is more than 0 and up to 100.", (await shop.Send(new SaveSalesSchemeCommand(null, "Bad", true, null, null, shop.Tea, null,
            SchemeKind.Percent, 150, 0, 0, 0, []))).Error);
        Assert.Single(Ok(await shop.Send(new GetSalesSchemesQuery())));

        var terms = Ok(await shop.Send(new GetSalesTermsQuery(shop.Customer, DateTime.Today)));
        // The list's 90 and 185 replace the shop's sale prices of 100 and 200 for this customer.
        Assert.Equal((90m, 185m), (terms.Prices[shop.Tea], terms.Prices[shop.Sugar]));
        // 11 at 90: one free unit spread over eleven.
        Assert.Equal(Math.Round(90m / 11m, 4), terms.SchemeFor(shop.Tea, null, 11, 90).Savings);
        // AppliesTo gives the product's name, not its id.
        Assert.Equal("Green Tea Box", Assert.Single(terms.Schemes).AppliesTo);
        // The second customer is on no list, so it gets no list prices.
        Assert.Empty(Ok(await shop.Send(new GetSalesTermsQuery(other, DateTime.Today))).Prices);

        // One command deletes either kind of term, and the flag says which kind the id belongs to.
        Ok(await shop.Send(new DeleteSalesTermCommand(scheme, IsScheme: true)));
        Ok(await shop.Send(new DeleteSalesTermCommand(list, IsScheme: false)));
        // Once both are deleted, the same customer on the same day gets neither prices nor
        // schemes.
        var after = Ok(await shop.Send(new GetSalesTermsQuery(shop.Customer, DateTime.Today)));
        Assert.Empty(after.Prices);
        Assert.Empty(after.Schemes);
    }

    [Fact]
    public async Task Lead_is_saved_worked_and_won()
    {
        await using var shop = await OpenAsync();
        // A name that is only a space counts as empty.
        Assert.Equal("Enter the lead's name.", (await shop.Send(new SaveLeadCommand(null, " ", null, null, null, null, null, LeadStatus.New, 0, null, null, null, null))).Error);
        var lead = Ok(await shop.Send(new SaveLeadCommand(null, "Kamran", "Kamran Foods", "03211234567", null, "Lahore", "Walk-in",
            LeadStatus.New, 50000, null, DateTime.Today.AddDays(2), "Wants tea for 3 outlets", null)));
        // The activity's follow-up date becomes the lead's NextFollowUp, as the open-leads query
        // shows.
        Ok(await shop.Send(new AddLeadActivityCommand(lead, DateTime.Today, "Sent price list", DateTime.Today.AddDays(5))));
        // An activity with an empty note is rejected.
        Assert.Equal("Write what was done.", (await shop.Send(new AddLeadActivityCommand(lead, DateTime.Today, "", null))).Error);

        var open = Assert.Single(Ok(await shop.Send(new GetLeadsQuery(OpenOnly: true))));
        Assert.Equal(("Sent price list", DateTime.Today.AddDays(5)), (Assert.Single(open.Activities).Note, open.NextFollowUp));

        // Winning links the lead to an existing customer; the lead then leaves the open list but
        // stays in the full list.
        Ok(await shop.Send(new MarkLeadWonCommand(lead, shop.Customer)));
        Assert.Empty(Ok(await shop.Send(new GetLeadsQuery(OpenOnly: true))));
        var won = Assert.Single(Ok(await shop.Send(new GetLeadsQuery())));
        Assert.Equal((LeadStatus.Won, shop.Customer), (won.Status, won.CustomerId));
    }

    [Fact]
    public async Task Pending_charge_waits_then_goes_onto_the_next_invoice()
    {
        await using var shop = await OpenAsync();
        // Before the company lists Freight as a bill charge, a pending charge by that name is
        // refused.
        Assert.StartsWith("Choose one of the bill charges", (await shop.Send(new SavePendingChargeCommand(shop.Customer, DateTime.Today, "Freight", 250, null))).Error);
        // Adds Freight with account 4201004, which is where the charge is later posted.
        await shop.SetFeaturesAsync(f => f with { BillChargeList = [new BillChargeDefinition { Name = "Freight", AccountCode = "4201004" }] });
        Assert.Equal("Enter the amount of the charge.", (await shop.Send(new SavePendingChargeCommand(shop.Customer, DateTime.Today, "Freight", 0, null))).Error);

        var freight = Ok(await shop.Send(new SavePendingChargeCommand(shop.Customer, DateTime.Today, "Freight", 250, "Lahore trip")));
        // Lower-case "freight" is still accepted against the listed "Freight".
        var spare = Ok(await shop.Send(new SavePendingChargeCommand(shop.Customer, DateTime.Today, "freight", 75, null)));
        Assert.Equal(2, Ok(await shop.Send(new GetPendingChargesQuery(shop.Customer))).Count);
        // After this delete only the 250 freight charge is waiting.
        Ok(await shop.Send(new DeletePendingChargeCommand(spare)));

        // The goods come to 10 × 100 + 5 × 200 = 2000, and the 250 freight makes the total 2250.
        var invoice = Ok(await shop.Send(shop.Invoice() with
        {
            Extras = new SalesInvoiceExtrasInput(Charges: [new InvoiceChargeInput("Freight", 250)], PendingChargeIds: [freight]),
        }));
        Assert.Equal(2250m, invoice.TotalAmount);
        // BooksAsync returns debit minus credit, so the freight credited to 4201004 shows as -250.
        Assert.Equal(-250m, (await shop.BooksAsync(invoice.Id))["4201004"]);
        // By default only waiting charges are listed; with WaitingOnly false the billed one
        // appears with the invoice's id.
        Assert.Empty(Ok(await shop.Send(new GetPendingChargesQuery(shop.Customer))));
        var billed = Assert.Single(Ok(await shop.Send(new GetPendingChargesQuery(shop.Customer, WaitingOnly: false))));
        Assert.Equal((invoice.Id, 250m), (billed.BilledInvoiceId, billed.Amount));
        // A charge already on an invoice can't be deleted.
        Assert.Equal("That charge is on an invoice. Take it off the invoice first.", (await shop.Send(new DeletePendingChargeCommand(freight))).Error);
    }
}
