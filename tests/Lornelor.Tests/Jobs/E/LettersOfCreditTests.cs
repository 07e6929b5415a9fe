/*
 * Drives a letter of credit through its whole life against a live test host. It funds a bank
 * account, opens an LC in USD, and records margin, charges and a retirement that pays a purchase
 * bill. It then checks the LC summary, the ledger, the bill and the supplier, cancels events, and
 * finally closes the LC. The order matters: the retirement must be cancelled before the margin it
 * draws on, and closing comes last because a closed LC refuses new events.
 */
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class LettersOfCreditTests
{
    [Fact]
    public async Task Lc_margin_charges_and_retirement_post_and_cancel()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        var bank = await shop.Read(db => db.ChartOfAccounts.Where(a => a.Code == "1102001").Select(a => a.Id).FirstAsync());
        var capital = await shop.Read(db => db.ChartOfAccounts.Where(a => a.Code == "3101001").Select(a => a.Id).FirstAsync());
        // This journal debits the bank 10,000 against capital, so the bank starts with enough to
        // pay the margin, the charges and the bank's share of the retirement.
        Ok(await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Journal, VoucherMode.General, DateTime.Today,
            JournalLines: [new(bank, 10_000m, 0m), new(capital, 0m, 10_000m)])));

        // This save is refused because the LC amount is zero, so no LC exists yet and the same
        // number LC-555 can be reused by the next save.
        Assert.Equal("Enter the LC amount and the exchange rate.", (await host.SendAsync(new SaveLetterOfCreditCommand(null, "LC-555",
            shop.Supplier, bank, "USD", 0m, 280m, DateTime.Today, null, null))).Error);
        var lc = Ok(await host.SendAsync(new SaveLetterOfCreditCommand(null, "LC-555", shop.Supplier, bank, "USD", 1_000m, 280m,
            DateTime.Today, DateTime.Today.AddDays(90), "Widgets")));
        // The bill is 10 widgets at 500, which is 5,000. The retirement below settles exactly that
        // amount, and the bill raises the supplier's balance by 5,000 until then.
        var bill = Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier, [new DocumentLineInput(shop.Widget, 10m, 500m)])));

        Ok(await host.SendAsync(new AddLcEventCommand { LcId = lc, Kind = LcEventKind.Margin, Amount = 3_000m, AccountId = bank }));
        Ok(await host.SendAsync(new AddLcEventCommand { LcId = lc, Kind = LcEventKind.Charges, Amount = 500m, AccountId = bank, Note = "Opening" }));
        // Retirement: the margin pays 3,000 of the bill, the bank the other 2,000.
        Ok(await host.SendAsync(new AddLcEventCommand { LcId = lc, Kind = LcEventKind.Retirement, Amount = 5_000m, AccountId = bank, BillId = bill.Id }));
        // The event has no Kind set, yet the zero amount is what gets reported.
        Assert.Equal("Enter the amount.", (await host.SendAsync(new AddLcEventCommand { LcId = lc, Amount = 0m, AccountId = bank })).Error);

        Ok(await host.SendAsync(new SetLcStatusCommand(lc, LcStatus.Open)));
        // A random id stands for an LC that does not exist.
        Assert.Equal("LC not found.", (await host.SendAsync(new SetLcStatusCommand(Guid.NewGuid(), LcStatus.Open))).Error);
        var dto = Assert.Single(Ok(await host.SendAsync(new GetLettersOfCreditQuery())));
        // RupeeAmount is 1,000 USD × 280, which is 280,000. MarginLeft is 0 because the retirement
        // used all 3,000 of the margin.
        Assert.Equal((280_000m, 3_000m, 0m, 500m, 5_000m), (dto.RupeeAmount, dto.MarginPaid, dto.MarginLeft, dto.Charges, dto.Retired));
        // Bank net is 10,000 − 3,000 margin − 500 charges − 2,000 bank share of the retirement,
        // which is 4,500.
        Assert.Equal(4_500m, await shop.Net("1102001"));
        // The bill's 5,000 credit on 2101001 is fully offset by the retirement's debit.
        Assert.Equal(0m, await shop.Net("2101001"));
        Assert.Equal(5_000m, await shop.Read(db => db.PurchaseInvoices.Where(i => i.Id == bill.Id).Select(i => i.PaidAmount).FirstAsync()));
        Assert.Equal(0m, await shop.Read(db => db.Suppliers.Where(s => s.Id == shop.Supplier).Select(s => s.OutstandingBalance).FirstAsync()));
        await shop.AssertBooksBalance();

        var margin = dto.Events.Single(e => e.Kind == LcEventKind.Margin);
        // The margin is still tied to the retirement, so cancelling it first is refused.
        Assert.Equal("This margin is used in a retirement; cancel the retirement first.",
            (await host.SendAsync(new CancelLcEventCommand(lc, margin.Id, DateTime.Today))).Error);
        Ok(await host.SendAsync(new CancelLcEventCommand(lc, dto.Events.Single(e => e.Kind == LcEventKind.Retirement).Id, DateTime.Today)));
        Ok(await host.SendAsync(new CancelLcEventCommand(lc, margin.Id, DateTime.Today)));
        var after = Assert.Single(Ok(await host.SendAsync(new GetLettersOfCreditQuery())));
        Assert.Equal((0m, 500m, 0m), (after.MarginPaid, after.Charges, after.Retired));
        // With both events cancelled, only the 500 charges stay out of the bank: 10,000 − 500 is
        // 9,500.
        Assert.Equal(9_500m, await shop.Net("1102001"));
        // The bill's credit of 5,000 is left standing, because nothing pays it any more.
        Assert.Equal(-5_000m, await shop.Net("2101001"));
        Assert.Equal(0m, await shop.Read(db => db.PurchaseInvoices.Where(i => i.Id == bill.Id).Select(i => i.PaidAmount).FirstAsync()));
        await shop.AssertBooksBalance();

        // Closing comes last. From here on, new events are refused with the LC's number in the
        // message.
        Ok(await host.SendAsync(new SetLcStatusCommand(lc, LcStatus.Closed)));
        Assert.Equal("LC LC-555 is closed.",
            (await host.SendAsync(new AddLcEventCommand { LcId = lc, Kind = LcEventKind.Charges, Amount = 100m, AccountId = bank })).Error);
    }
}
