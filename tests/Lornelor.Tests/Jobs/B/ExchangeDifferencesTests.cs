/*
 * Integration tests for revaluing supplier balances held in foreign currency. Each test starts its
 * own TestHost, signs up, and drives commands and queries through SendAsync. The first test covers
 * the empty cases. The second sets the company's currencies and records one dollar bill and one
 * euro bill. It then previews differences at new rates, posts the chosen lines, and checks the
 * journal lines, supplier balance and adjustment list. Finally it pays off the dollars so that the
 * remainder is booked as a realised difference.
 */
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Currencies;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Products;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class ExchangeDifferencesTests
{
    [Fact]
    public async Task Nothing_in_foreign_currency_gives_no_rows_and_an_empty_pick_is_refused()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        // The rates carry a USD key and a zero EUR rate, but with no foreign documents on the
        // books the preview has nothing to list.
        var rates = new Dictionary<string, decimal> { ["USD"] = 280m, ["EUR"] = 0m };
        Assert.Empty(await Ok(host.SendAsync(new GetExchangeDifferencesQuery(Day, rates))));
        // An empty pick list is refused with a message naming the missing ticks, and nothing is
        // posted, so the adjustment list over the past month stays empty.
        Assert.Contains("Tick the lines", await Refused(host.SendAsync(new PostExchangeDifferencesCommand(Day, [], rates))));
        Assert.Empty(await Ok(host.SendAsync(new GetExchangeAdjustmentsQuery(Day.AddMonths(-1), Day))));
    }

    [Fact]
    public async Task Foreign_bills_revalue_at_a_new_rate_and_post_a_gain_and_a_loss_once()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        var options = await Ok(host.SendAsync(new GetCompanyOptionsQuery()));
        // A currency whose rate is zero is refused when the options are saved. The next call keeps
        // the other options through the with-expression and replaces only the currency list.
        Assert.Contains("rate above zero", (await host.SendAsync(new SaveCompanyOptionsCommand(options with { Currencies = [new() { Code = "USD", Rate = 0m }] }))).Error);
        Assert.True((await host.SendAsync(new SaveCompanyOptionsCommand(options with
            { Currencies = [new() { Code = "USD", Name = "US dollar", Rate = 280m }, new() { Code = "EUR", Name = "Euro", Rate = 300m }] }))).IsSuccess);

        var supplier = await Ok(host.SendAsync(new CreateSupplierCommand("S-1", "Acme Supply")));
        var widget = await Ok(host.SendAsync(new CreateProductCommand("W-1", "Widget", CostPrice: 2800m, HsCode: "8536.9090", KeepUnit: true)));
        var gadget = await Ok(host.SendAsync(new CreateProductCommand("G-1", "Gadget", CostPrice: 2240m, HsCode: "8536.9090", KeepUnit: true)));
        // Prices are in rupees: 39,200 at 280 is USD 140; 3,000 at 300 is EUR 10.
        await Ok(host.SendAsync(new CreatePurchaseInvoiceCommand(supplier,
            [new DocumentLineInput(widget, 10m, 2800m), new DocumentLineInput(gadget, 5m, 2240m)], Date: Day, Currency: "usd", ExchangeRate: 280m)));
        await Ok(host.SendAsync(new CreatePurchaseInvoiceCommand(supplier, [new DocumentLineInput(widget, 1m, 3000m)], Date: Day, Currency: "EUR", ExchangeRate: 300m)));

        // At the stored rates nothing has drifted; a zero rate keeps the stored one.
        Assert.Empty(await Ok(host.SendAsync(new GetExchangeDifferencesQuery(Day))));
        // The key "usd" is lower case, as on the bill, and still matches. EUR at zero falls back
        // to the stored 300, so no euro row appears.
        var rates = new Dictionary<string, decimal> { ["usd"] = 285m, ["EUR"] = 0m };
        // 140 dollars at 285 revalue to 39,900 against the 39,200 booked. The 700 rise in what is
        // owed to the supplier is reported as an unrealised loss.
        var usd = Assert.Single(await Ok(host.SendAsync(new GetExchangeDifferencesQuery(Day, rates))));
        Assert.Equal(("USD", 140m, 39200m, 39900m, 700m, "Loss 700.00", false),
            (usd.Currency, usd.ForeignBalance, usd.BookedRupees, usd.RevaluedRupees, usd.Difference, usd.ResultText, usd.IsRealised));
        rates["EUR"] = 290m;
        // EUR 10 at 290 is 2,900 against the 3,000 booked, a gain of 100, shown as -100. The rows
        // come back with EUR before USD.
        Assert.Equal([("EUR", -100m), ("USD", 700m)], (await Ok(host.SendAsync(new GetExchangeDifferencesQuery(Day, rates)))).Select(r => (r.Currency, r.Difference)));

        var prefix = $"FX-{Day:yyyyMM}-";
        // The picks are posted in the order given, with "eur" first, so the euro adjustment takes
        // 00001 and the dollar one takes 00002.
        var numbers = await Ok(host.SendAsync(new PostExchangeDifferencesCommand(Day, [new(supplier, "eur"), new(supplier, "USD")], rates)));
        Assert.Equal([prefix + "00001", prefix + "00002"], numbers);

        // Loss 700 charged and gain 100 credited against the payable; the supplier's balance follows.
        var net = await ReadAsync(host, async db => (await db.JournalEntryLines.Where(l => !l.IsDeleted)
            .Select(l => new { l.AccountCode, l.DebitAmount, l.CreditAmount }).ToListAsync())
            .GroupBy(l => l.AccountCode).ToDictionary(g => g.Key, g => g.Sum(l => l.DebitAmount - l.CreditAmount)));
        // The payable 2101001 nets to -(39,200 + 3,000 + 700 - 100) = -42,800. The sum over every
        // account is zero, so every posted entry, bills included, balances.
        Assert.Equal((700m, -100m, -42800m, 0m), (net["6104099"], net["4201099"], net["2101001"], net.Values.Sum()));
        // The supplier's own balance is the positive mirror of that credit on the payable account.
        Assert.Equal(42800m, await ReadAsync(host, db => db.Suppliers.Where(s => s.Id == supplier).Select(s => s.OutstandingBalance).SingleAsync()));
        // Each of the two posted adjustments carries the id of the journal entry it created.
        Assert.Equal(2, await ReadAsync(host, db => db.ExchangeAdjustments.CountAsync(a => a.JournalEntryId != null)));
        var entry = await ReadAsync(host, db => db.ExchangeAdjustments.Select(a => a.JournalEntryId!.Value).FirstAsync());
        Assert.Equal("exchange-differences", (await Ok(host.SendAsync(new GetEntryScreenQuery(entry)))).Route);

        // Booked once: the same rates find nothing more.
        Assert.Empty(await Ok(host.SendAsync(new GetExchangeDifferencesQuery(Day, rates))));
        // A second post at the same rates is refused because the differences are already booked.
        Assert.StartsWith("Nothing to book", await Refused(host.SendAsync(new PostExchangeDifferencesCommand(Day, [new(supplier, "USD")], rates))));
        var posted = await Ok(host.SendAsync(new GetExchangeAdjustmentsQuery(Day, Day)));
        // The adjustment list puts the later number first, and each row carries the supplier's
        // name.
        Assert.Equal([(prefix + "00002", "USD", "Loss 700.00"), (prefix + "00001", "EUR", "Gain 100.00")], posted.Select(a => (a.DocumentNumber, a.Currency, a.ResultText)));
        Assert.All(posted, a => Assert.Equal("Acme Supply", a.SupplierName));

        // Paying USD 140 at 290 (40,600) settles the dollars: the 700 left over is a realised loss.
        await JournalAsync(host, Day, "Capital", Dr("1101001", 50000m), Cr("3101001", 50000m));
        // The payment of 40,600 rupees is 140 dollars at 290, which clears the whole dollar
        // balance.
        var paid = await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Payment, VoucherMode.General, Day,
            CashBankAccountId: (await AccountAsync(host, "1101001")).Id, Party: VoucherParty.Supplier, PartyId: supplier,
            Amount: 40600m, Currency: "USD", ExchangeRate: 290m, ForeignAmount: 140m));
        Assert.True(paid.IsSuccess, paid.Error);
        var settled = Assert.Single(await Ok(host.SendAsync(new GetExchangeDifferencesQuery(Day, rates))));
        // Booked rupees are 39,200 + 700 adjusted - 40,600 paid = -700. With no dollars left, the
        // revalued figure is 0 whatever the rate, so the difference of 700 is realised.
        Assert.Equal(("USD", 0m, -700m, 700m, "Realised (settled)"), (settled.Currency, settled.ForeignBalance, settled.BookedRupees, settled.Difference, settled.KindText));
        await Ok(host.SendAsync(new PostExchangeDifferencesCommand(Day, [new(supplier, "USD")], rates)));
        // The realised posting takes the next number, 00003, and is flagged as realised in the
        // adjustment list.
        Assert.True(Assert.Single(await Ok(host.SendAsync(new GetExchangeAdjustmentsQuery(Day, Day))), a => a.DocumentNumber == prefix + "00003").IsRealised);
        // The loss account now holds the 700 unrealised plus the 700 realised, 1,400 in debits.
        Assert.Equal(1400m, await ReadAsync(host, db => db.JournalEntryLines.Where(l => l.AccountCode == "6104099").SumAsync(l => l.DebitAmount)));
    }
}
