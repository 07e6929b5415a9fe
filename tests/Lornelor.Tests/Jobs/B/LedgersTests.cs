/*
 * Reads posted entries back through the ledger views. The first test checks the ledger, cash book,
 * account register, journal register and recent entries for the sample year, and how an entry
 * without a screen is reported. The second makes a bill, payments and a payment voucher, then
 * checks which voucher or bill each entry reference opens. The third checks that a depreciation
 * entry routes to its asset.
 */
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class LedgersTests
{
    [Fact]
    public async Task Posted_journals_show_in_ledger_registers_and_cash_book_with_running_balances()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        await SampleYearAsync(host, Day);

        var ledger = await Ok(host.SendAsync(new GetGeneralLedgerQuery("1101001", Day, Day)));
        // The cash lines come in posting order, with the middle line a credit and so a zero debit.
        Assert.Equal([1000m, 0m, 500m], ledger.Select(l => l.Debit));
        Assert.Equal(400m, ledger.Sum(l => l.Credit));
        // On this data the cash book lists exactly the cash account's ledger lines.
        Assert.Equal(ledger, await Ok(host.SendAsync(new GetCashBookQuery(Day, Day))));
        // With no filter, the general ledger returns the sample's seven lines across all accounts.
        Assert.Equal(7, (await Ok(host.SendAsync(new GetGeneralLedgerQuery()))).Count);

        var cash = await AccountAsync(host, "1101001");
        var register = await Ok(host.SendAsync(new GetAccountRegisterQuery(cash.Id, Day)));
        // The running balance goes 1,000, then 1,000 - 400 = 600, then 600 + 500 = 1,100.
        Assert.Equal([1000m, 600m, 1100m], register.Lines.Select(l => l.RunningBalance));
        // Nothing is dated before Day, so the register opens at zero.
        Assert.Equal(0m, register.OpeningBalance);
        Assert.Equal(1100m, register.ClosingBalance);
        // A heading account cannot be shown as a register.
        Assert.Contains("heading", await Refused(host.SendAsync(new GetAccountRegisterQuery((await AccountAsync(host, "1101")).Id))));

        var journal = await Ok(host.SendAsync(new GetJournalRegisterQuery(Day, Day)));
        Assert.Equal(3, journal.Total);
        Assert.Contains(journal.Entries, e => e.Description == "Rent and utilities" && e.Amount == 400m && e.Kind == JournalKinds.Journals);
        // With no start date, only one of the three entries matches the search "sales".
        Assert.Single((await Ok(host.SendAsync(new GetJournalRegisterQuery(null, Day, Search: "sales")))).Entries);

        // The argument caps the count, so two of the three entries come back.
        var recent = await Ok(host.SendAsync(new GetJournalEntriesQuery(2)));
        Assert.Equal(2, recent.Count);
        Assert.Equal(
            "This entry has no screen of its own.",
            await Refused(host.SendAsync(new GetEntryScreenQuery(journal.Entries[0].Id))));
        Assert.Equal("Entry not found.", await Refused(host.SendAsync(new GetEntryScreenQuery(Guid.NewGuid()))));
    }

    [Fact]
    public async Task Entry_lines_open_the_voucher_or_bill_they_came_from()
    {
        await using var host = new TestHost();
        var shop = await E.Shop.OpenAsync(host);
        // Capital is paid into 1101001 so the payments have cash to draw on.
        await JournalAsync(host, Day, "Capital", Dr("1101001", 1000m), Cr("3101001", 1000m));
        var bill = E.Shop.Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier, [new DocumentLineInput(shop.Widget, 10m, 10m)])));
        E.Shop.Ok(await host.SendAsync(new CreateSupplierPaymentCommand(shop.Supplier, 40m, bill.Id)));
        E.Shop.Ok(await host.SendAsync(new CreateSupplierPaymentCommand(shop.Supplier, 5m)));
        var pv = E.Shop.Ok(await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Payment, VoucherMode.Transaction, Day,
            CashBankAccountId: (await AccountAsync(host, "1101001")).Id, PartyId: shop.Supplier, Allocations: [new(bill.Id, 60m)])));
        // The 60 paid by the voucher is left out. Ordering by amount puts the 40 bill payment at
        // index 0 and the 5 on-account payment at index 1.
        var paid = await ReadAsync(host, db => db.SupplierPayments.Where(p => p.Amount != 60m).OrderByDescending(p => p.Amount).Select(p => p.Id).ToListAsync());
        // The voucher's single line links to the supplier payment record it created.
        var byVoucher = await ReadAsync(host, db => db.VoucherLines.Where(l => l.VoucherId == pv.VoucherId).Select(l => l.LinkedRecordId!.Value).SingleAsync());

        // A bill and a voucher open as they are; a payment opens the voucher that made it, else the bill it paid.
        Assert.Equal(new EntryDocumentDto(DocumentReferenceType.Voucher, pv.VoucherId),
            await Ok(host.SendAsync(new GetEntryDocumentQuery(DocumentReferenceType.Voucher, pv.VoucherId))));
        Assert.Equal(new EntryDocumentDto(DocumentReferenceType.Voucher, pv.VoucherId),
            await Ok(host.SendAsync(new GetEntryDocumentQuery(DocumentReferenceType.SupplierPayment, byVoucher))));
        // A payment made directly against a bill opens that bill.
        Assert.Equal(new EntryDocumentDto(DocumentReferenceType.PurchaseInvoice, bill.Id),
            await Ok(host.SendAsync(new GetEntryDocumentQuery(DocumentReferenceType.SupplierPayment, paid[0]))));
        // A payment on account, an unknown receipt and a manual entry have nothing to open.
        const string none = "This entry has no voucher or invoice to open; its lines are shown here.";
        Assert.Equal(none, await Refused(host.SendAsync(new GetEntryDocumentQuery(DocumentReferenceType.SupplierPayment, paid[1]))));
        Assert.Equal(none, await Refused(host.SendAsync(new GetEntryDocumentQuery(DocumentReferenceType.CustomerReceipt, Guid.NewGuid()))));
        Assert.Equal(none, await Refused(host.SendAsync(new GetEntryDocumentQuery(DocumentReferenceType.Manual, Guid.NewGuid()))));
        // The bill's entry is filed in the purchases journal.
        var purchases = await Ok(host.SendAsync(new GetJournalRegisterQuery(null, DateTime.Today.AddDays(1), JournalKinds.Purchases)));
        Assert.Contains(purchases.Entries, e => e.ReferenceId == bill.Id && e.Kind == JournalKinds.Purchases);
    }

    [Fact]
    public async Task A_depreciation_line_opens_its_asset_on_the_fixed_assets_screen()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        var van = await Ok(host.SendAsync(new Lornelor.Application.Features.FixedAssets.CreateFixedAssetCommand("Van", Day.AddMonths(-1), 12000m, 5, FixedAssetGroup.Vehicles, "1102001")));
        // The van was bought a month before Day, so a month of depreciation can be posted and its
        // journal entry id returned.
        var month = await Ok(host.SendAsync(new Lornelor.Application.Features.FixedAssets.PostDepreciationCommand(van)));

        var screen = await Ok(host.SendAsync(new GetEntryScreenQuery(month.JournalEntryId)));
        Assert.Equal(("fixed-assets", (Guid?)van), (screen.Route, screen.RecordId));
    }
}
