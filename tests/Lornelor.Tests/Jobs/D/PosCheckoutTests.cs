/*
 * Drives the point-of-sale features end to end: each test opens its own shop with OpenAsync, sends
 * queries and commands through shop.Send, and unwraps successful results with Ok. Checks read back
 * state through StockAsync for warehouse stock, BooksAsync for per-account posting sums keyed by
 * account code, and BalanceAsync for the customer balance. The seeded shop starts with 50 tea and
 * 20 sugar, as the first asserts show. Sales, held tabs, receipts, till-day totals and closing,
 * on-account sales, returns and customer search are each checked against figures worked by hand at
 * 18% tax. Signing in through shop.Host changes which user the later commands run as, so sign-in
 * order matters.
 */
using Lornelor.Application.Common.Exceptions;
using Lornelor.Application.Features.Pos;
using Lornelor.Application.Features.Purchases;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.D.SalesShop;

namespace Lornelor.Tests.Jobs.D;

public class PosCheckoutTests
{
    [Fact]
    public async Task Till_finds_items_and_customers_sells_by_cash_card_and_split_holds_and_recalls()
    {
        await using var shop = await OpenAsync();
        // The POS context resolves to the seeded warehouse, which every sale below is rung up
        // against.
        Assert.Equal(shop.Warehouse, Ok(await shop.Send(new GetPosContextQuery())).WarehouseId);
        Assert.Equal(shop.Tea, Assert.Single(Ok(await shop.Send(new SearchPosProductsQuery("green tea", shop.Warehouse)))).Id);
        // The same search query also matches on barcode; AvailableQty is stock in the warehouse
        // passed, still the seeded 50.
        var byBarcode = Assert.Single(Ok(await shop.Send(new SearchPosProductsQuery("8964000111", shop.Warehouse))));
        Assert.Equal((shop.Tea, 50m), (byBarcode.Id, byBarcode.AvailableQty));
        Assert.Equal(shop.Customer, Assert.Single(Ok(await shop.Send(new FindPosCustomersQuery("Ali")))).Id);
        Assert.NotNull(Ok(await shop.Send(new GetPosQuickItemsQuery(shop.Warehouse))));

        // An empty cart surfaces as a thrown ValidationException, unlike business refusals further
        // down, which come back as failed results with IsSuccess false or an Error.
        await Assert.ThrowsAsync<ValidationException>(() => shop.Send(new ProcessPosSaleCommand(shop.Warehouse, [], 100, PosPaymentMethod.Cash)));

        // The till's 18% on every bill. Cash: 2 tea + 1 sugar = 400 + 72, 500 handed over, 28 change.
        var cash = Ok(await shop.Send(new ProcessPosSaleCommand(shop.Warehouse,
            [new DocumentLineInput(shop.Tea, 2, 100), new DocumentLineInput(shop.Sugar, 1, 200)], 500, PosPaymentMethod.Cash)));
        // CashPaid records the 472 kept, not the 500 tendered; the difference, 500 − 472, is the
        // 28 change.
        Assert.Equal((472m, 72m, 28m, 472m), (cash.TotalAmount, cash.TaxAmount, cash.ChangeDue, cash.CashPaid));
        Assert.False(string.IsNullOrEmpty(cash.TokenNumber));
        // Stock drops at sale time: 50 − 2 tea = 48 and 20 − 1 sugar = 19.
        Assert.Equal((48m, 19m), (await shop.StockAsync(shop.Tea), await shop.StockAsync(shop.Sugar)));
        var books = await shop.BooksAsync(cash.InvoiceId);
        Assert.Equal(0m, books.Values.Sum());
        // The 270 pair is 2 × 60 + 150, the same per-unit figures that give 390 and 330 in the
        // return and credit-note tests.
        Assert.Equal((472m, -72m, 270m, -270m), (books["1101001"], books["2102001"], books["5101005"], books["1104001"]));

        // Nothing is tendered for a card sale; 1 tea is 100 + 18 tax = 118, all taken on the card,
        // with no change.
        var card = Ok(await shop.Send(new ProcessPosSaleCommand(shop.Warehouse, [new DocumentLineInput(shop.Tea, 1, 100)], 0, PosPaymentMethod.Card)));
        Assert.Equal((118m, 0m), (card.CardPaid, card.ChangeDue));
        // The card amount lands under a different account key from the cash sale's 472.
        Assert.Equal(118m, (await shop.BooksAsync(card.InvoiceId))["1102001"]);

        // Split 354: card 100, wallet 50, cash 204 of 250 handed over.
        var split = Ok(await shop.Send(new ProcessPosSaleCommand(shop.Warehouse, [new DocumentLineInput(shop.Tea, 3, 100)], 250,
            PosPaymentMethod.Cash, CardPaid: 100, WalletPaid: 50)));
        // 3 tea is 300 + 54 = 354; card 100 and wallet 50 leave 204 for cash, and 250 handed over
        // − 204 gives 46 change.
        Assert.Equal((204m, 100m, 50m, 46m), (split.CashPaid, split.CardPaid, split.WalletPaid, split.ChangeDue));
        Assert.NotEqual(cash.TokenNumber, split.TokenNumber);
        // 48 − 1 (card sale) − 3 (split sale) = 44.
        Assert.Equal(44m, await shop.StockAsync(shop.Tea));

        var receipt = Ok(await shop.Send(new GetPosReceiptQuery(cash.InvoiceId)));
        // The reprinted receipt shows the 500 tendered, not the 472 CashPaid, alongside the 28
        // change.
        Assert.Equal((500m, 28m, 2), (receipt.AmountPaid, receipt.ChangeDue, receipt.Lines.Count));
        Assert.True(Ok(await shop.Send(new GetPosReceiptQuery(split.InvoiceId))).IsSplit);

        // An open tab takes no stock and posts nothing; recalled once, it is gone.
        var tab = Ok(await shop.Send(new ProcessPosSaleCommand(shop.Warehouse, [new DocumentLineInput(shop.Sugar, 2, 200)], 0,
            PosPaymentMethod.Cash, CustomerName: "Table 4", SaveAsDraft: true)));
        Assert.Null(tab.TokenNumber);
        Assert.Equal(19m, await shop.StockAsync(shop.Sugar));
        Assert.Empty(await shop.BooksAsync(tab.InvoiceId));
        var held = Assert.Single(Ok(await shop.Send(new GetPosHeldSalesQuery())));
        // The held total is 2 × 200 + 18% = 472, although nothing was posted for it.
        Assert.Equal(("Table 4", 472m), (held.CustomerName, held.Total));
        var recalled = Ok(await shop.Send(new RecallPosSaleCommand(tab.InvoiceId, shop.Warehouse)));
        // AvailableQty on the recalled line is current stock, 19, because the draft never took
        // any.
        Assert.Equal((shop.Sugar, 2m, 19m), (recalled.Lines[0].ProductId, recalled.Lines[0].Quantity, recalled.Lines[0].AvailableQty));
        // A second recall of the same tab fails as a result rather than a thrown exception.
        Assert.False((await shop.Send(new RecallPosSaleCommand(tab.InvoiceId, shop.Warehouse))).IsSuccess);
        Assert.Empty(Ok(await shop.Send(new GetPosHeldSalesQuery())));

        // A reprint names the cashier who rang the sale up, not whoever prints it.
        Ok(await shop.Send(new Lornelor.Application.Features.Auth.Commands.CreateUserCommand("sana", "Sana Malik", "sana@example.com", "Secret#2024", UserRole.Cashier)));
        // Every send from here runs as the new cashier until the owner signs back in.
        await shop.Host.SignInAsync("sana", "Secret#2024");
        // 118 tendered is exactly 1 tea with tax, so no change is due.
        var hers = Ok(await shop.Send(new ProcessPosSaleCommand(shop.Warehouse, [new DocumentLineInput(shop.Tea, 1, 100)], 118, PosPaymentMethod.Cash)));
        await shop.Host.SignInAsync("owner@example.com", "Secret#2024");
        Assert.Equal("Sana Malik", Ok(await shop.Send(new GetPosReceiptQuery(hers.InvoiceId))).CashierName);
    }

    [Fact]
    public async Task Till_day_totals_by_tender_and_closes_against_the_count()
    {
        await using var shop = await OpenAsync();
        // 2 tea with tax is 236, tendered exactly.
        Ok(await shop.Send(new ProcessPosSaleCommand(shop.Warehouse, [new DocumentLineInput(shop.Tea, 2, 100)], 236, PosPaymentMethod.Cash)));
        var card = Ok(await shop.Send(new ProcessPosSaleCommand(shop.Warehouse, [new DocumentLineInput(shop.Sugar, 1, 200)], 0, PosPaymentMethod.Card)));
        Ok(await shop.Send(new ProcessPosSaleCommand(shop.Warehouse, [new DocumentLineInput(shop.Tea, 3, 100)], 204,
            PosPaymentMethod.Cash, CardPaid: 100, WalletPaid: 50)));
        // No cash is tendered: the whole 236 goes on the named customer's account.
        Ok(await shop.Send(new ProcessPosSaleCommand(shop.Warehouse, [new DocumentLineInput(shop.Sugar, 1, 200)], 0,
            PosPaymentMethod.Cash, CustomerId: shop.Customer, OnAccount: true)));

        // With 18% on each: 236 cash, 236 by card, 354 split 204 / 100 / 50, 236 all on account.
        var day = Ok(await shop.Send(new GetTillDayQuery()));
        // Receipts counts all four sales; Sales = 236 × 3 + 354 = 1062; cash 236 + 204 = 440; card
        // 236 + 100 = 336; wallet 50. The on-account 236 adds to Sales but to no tender.
        Assert.Equal((4, 1062m, 440m, 336m, 50m), (day.Receipts, day.Sales, day.CashSales, day.CardSales, day.WalletSales));
        // Closing stays null until the day is closed.
        Assert.Null(day.Closing);
        // The card sale refunded goes back to the card, not out of the drawer.
        Ok(await shop.Send(new Lornelor.Application.Features.Returns.CreateSalesReturnCommand(card.InvoiceId, [new(shop.Sugar, 1)])));
        Assert.Equal(0m, Ok(await shop.Send(new GetTillDayQuery())).CashRefunds);

        // A negative figure in the second position is refused as a failed result.
        Assert.False((await shop.Send(new CloseTillDayCommand(day.Date, -1, 0))).IsSuccess);
        var closed = Ok(await shop.Send(new CloseTillDayCommand(day.Date, 1000, 1430, "Short by ten")));
        // ExpectedCash is the second argument plus the day's cash sales, 1000 + 440 = 1440; the
        // counted 1430 gives a difference of −10.
        Assert.Equal((1440m, -10m, "Short by ten"), (closed.Closing!.ExpectedCash, closed.Closing.Difference, closed.Closing.Note));
    }

    [Fact]
    public async Task On_account_sale_needs_a_named_customer_and_a_void_takes_it_off_the_account()
    {
        await using var shop = await OpenAsync();
        var cart = new[] { new DocumentLineInput(shop.Sugar, 1, 200) };
        // With no CustomerId the on-account flag alone is refused.
        Assert.Equal("Choose the customer to put the sale on account.",
            (await shop.Send(new ProcessPosSaleCommand(shop.Warehouse, cart, 0, PosPaymentMethod.Cash, OnAccount: true))).Error);
        // Without on account, 100 tendered against a 236 total is refused.
        Assert.StartsWith("Cash received (100.00) is less",
            (await shop.Send(new ProcessPosSaleCommand(shop.Warehouse, cart, 100, PosPaymentMethod.Cash))).Error);

        // 236 with tax: 100 paid at the door, 136 on account.
        var sale = Ok(await shop.Send(new ProcessPosSaleCommand(shop.Warehouse, cart, 100, PosPaymentMethod.Cash, CustomerId: shop.Customer, OnAccount: true)));
        Assert.Equal((100m, 136m, 136m), (sale.CashPaid, sale.OnAccount, await shop.BalanceAsync()));
        // Only the 136 left owing posts under this key, not the full 236.
        Assert.Equal(136m, (await shop.BooksAsync(sale.InvoiceId))["1103001"]);
        Assert.Equal(136m, Ok(await shop.Send(new Lornelor.Application.Features.Parties.GetCustomerStatementQuery(shop.Customer))).Single().Debit);

        Ok(await shop.Send(new Lornelor.Application.Features.Sales.VoidSalesInvoiceCommand(sale.InvoiceId, "Returned at the door")));
        // The void clears the 136 balance and puts the sugar back, 19 + 1 = 20.
        Assert.Equal((0m, 20m), (await shop.BalanceAsync(), await shop.StockAsync(shop.Sugar)));
        Assert.All((await shop.BooksAsync(sale.InvoiceId)).Values, v => Assert.Equal(0m, v));
        // A voided sale drops out of the till day's receipt count.
        Assert.Equal(0, Ok(await shop.Send(new GetTillDayQuery())).Receipts);
    }

    [Fact]
    public async Task Return_of_a_sale_on_account_comes_off_the_account_not_out_of_the_till()
    {
        await using var shop = await OpenAsync();
        var sale = Ok(await shop.Send(new ProcessPosSaleCommand(shop.Warehouse, [new DocumentLineInput(shop.Sugar, 1, 200)], 100,
            PosPaymentMethod.Cash, CustomerId: shop.Customer, OnAccount: true)));
        var ret = Ok(await shop.Send(new Lornelor.Application.Features.Returns.CreateSalesReturnCommand(sale.InvoiceId, [new(shop.Sugar, 1)])));
        // The customer owed 136 and 236 came back, so the balance goes to −100, a credit, while
        // the drawer refunds nothing.
        Assert.Equal((-100m, 0m), (await shop.BalanceAsync(), Ok(await shop.Send(new GetTillDayQuery())).CashRefunds));
        // The full 236 comes off this account, not just the 136 that was owed.
        Assert.Equal(-236m, (await shop.BooksAsync(ret.ReturnId))["1103001"]);
    }

    [Fact]
    public async Task Till_finds_a_customer_by_phone_among_many_customers_with_phones()
    {
        await using var shop = await OpenAsync();
        var last = await shop.Db(async db =>
        {
            var company = await db.Customers.Where(c => c.Id == shop.Customer).Select(c => c.CompanyId).SingleAsync();
            // Builds a customer in the seeded customer's company and sets only the phone, through
            // Update.
            Lornelor.Domain.Entities.Customer Add(string code, string phone)
            {
                var c = new Lornelor.Domain.Entities.Customer(company, code, $"Shop {code}", "till", "owner");
                c.Update(null, null, phone, null, null, null, null, null, null, null, "owner");
                db.Customers.Add(c);
                return c;
            }
            // Phones run from 03210000000 to 03210000599, none sharing the searched digits.
            for (var i = 0; i < 600; i++) Add($"Z{i:000}", $"0321{i:0000000}");
            await db.SaveChangesAsync();
            // Saved on its own so it is the newest row, after 600 other customers with phones.
            var last = Add("Z600", "0333-9876543");
            await db.SaveChangesAsync();
            return last.Id;
        });
        // The query has no hyphen while the stored phone has one, yet it finds exactly one
        // customer, the newest of 601.
        Assert.Equal(last, Assert.Single(Ok(await shop.Send(new FindPosCustomersQuery("03339876543")))).Id);
    }
}
