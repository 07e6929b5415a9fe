/*
 * Three tests post vouchers of several kinds and read the books back through account balances by
 * code. The first runs a journal, a payment and a receipt, with a refused unbalanced journal and a
 * refused overdrawing payment. It then checks, reads, lists, prints, cancels and deletes vouchers.
 * The second posts and cancels a customer credit note. The third pays purchase bills against
 * documents, reads sales tax withholding with the company setting off and then on, and pays an
 * expense claim in two parts.
 */
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Payroll;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;
using Xunit;

namespace Lornelor.Tests.Jobs.C;

/// <summary>Vouchers of each kind save, check, print, list, cancel and delete.</summary>
public class VouchersTests
{
    [Fact]
    public async Task Journal_payment_and_receipt_post_balanced_and_cancel_reverses()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        var cash = await Books.AccountAsync(host, "1101001");
        var capital = await Books.AccountAsync(host, "3101001");
        var rent = await Books.AccountAsync(host, "6101002");
        var power = await Books.AccountAsync(host, "6101003");
        var today = DateTime.Today;

        // Journal: owner puts 10,000 in; an unbalanced one is refused.
        var bad = await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Journal, VoucherMode.General, today,
            JournalLines: [new(cash, 100m, 0m), new(capital, 0m, 99m)]));
        Assert.Equal("Debits (100.00) and credits (99.00) must be equal.", bad.Error);
        var jv = await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Journal, VoucherMode.General, today,
            JournalLines: [new(cash, 10_000m, 0m, "Capital in"), new(capital, 0m, 10_000m)]));
        Assert.True(jv.IsSuccess, jv.Error);
        // A journal's number starts with JV, and its amount is the 10,000 on each side.
        Assert.StartsWith("JV", jv.Value.VoucherNumber);
        Assert.Equal(10_000m, jv.Value.Amount);

        // Payment split over two expense heads.
        var pv = await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Payment, VoucherMode.General, today,
            CashBankAccountId: cash, Party: VoucherParty.OtherAccount,
            Splits: [new(rent, 3_000m, "June rent"), new(power, 1_000m, "Electricity")], Narration: "Office",
            PaymentMethod: VoucherPaymentMethod.Cheque, ChequeBank: "MCB"));
        Assert.True(pv.IsSuccess, pv.Error);
        Assert.Equal(4_000m, pv.Value.Amount);
        // The payment makes a single entry, balanced at 4,000 debit and 4,000 credit.
        Assert.Equal([(4_000m, 4_000m)], await Books.EntriesForAsync(host, pv.Value.VoucherId));
        // 10,000 − 4,000 leaves 6,000 in cash.
        Assert.Equal(6_000m, await Books.BalanceAsync(host, "1101001"));
        Assert.Equal(3_000m, await Books.BalanceAsync(host, "6101002"));

        // A payment that would overdraw cash is refused, and nothing moves.
        var supplier = await host.SendAsync(new CreateSupplierCommand("S-1", "Karachi Traders"));
        // 20,000 is more than the 6,000 in cash.
        var over = await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Payment, VoucherMode.General, today,
            CashBankAccountId: cash, Party: VoucherParty.Supplier, PartyId: supplier.Value, Amount: 20_000m));
        Assert.True(over.IsFailure);
        Assert.Equal(6_000m, await Books.BalanceAsync(host, "1101001"));

        // Receipt on account from a customer.
        var customer = await host.SendAsync(new CreateCustomerCommand("C-1", "Lahore Stores"));
        var rv = await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Receipt, VoucherMode.General, today,
            CashBankAccountId: cash, Party: VoucherParty.Customer, PartyId: customer.Value, Amount: 2_500m));
        Assert.True(rv.IsSuccess, rv.Error);
        Assert.StartsWith("RV", rv.Value.VoucherNumber);
        // 6,000 + 2,500 = 8,500 in cash, and the 1103001 balance falls by 2,500.
        Assert.Equal(8_500m, await Books.BalanceAsync(host, "1101001"));
        Assert.Equal(-2_500m, await Books.BalanceAsync(host, "1103001"));

        // Check, read back, list, count and print.
        var check = await host.SendAsync(new CheckVoucherQuery(new SaveVoucherCommand(null, VoucherKind.Payment, VoucherMode.General, today,
            CashBankAccountId: cash, Party: VoucherParty.OtherAccount, PartyId: rent, Amount: 100m)));
        Assert.True(check.IsSuccess, check.Error);
        var detail = (await host.SendAsync(new GetVoucherByIdQuery(pv.Value.VoucherId))).Value;
        Assert.Equal((4_000m, 2, "MCB"), (detail.Amount, detail.Splits!.Count, detail.ChequeBank));
        var list = (await host.SendAsync(new GetVouchersQuery(VoucherKind.Payment))).Value;
        // Only the saved payment is listed; the refused one was never saved.
        Assert.Equal(pv.Value.VoucherNumber, Assert.Single(list).VoucherNumber);
        Assert.Equal(1, (await host.SendAsync(new CountVouchersQuery(VoucherKind.Receipt))).Value);
        var print = (await host.SendAsync(new GetVoucherPrintQuery(pv.Value.VoucherId))).Value;
        Assert.Equal("PAYMENT VOUCHER", print.Title);
        Assert.Equal(4_000m, print.Amount);

        // Cancel posts the mirror entry and puts the balances back; a second cancel is refused.
        var cancelled = await host.SendAsync(new CancelVoucherCommand(pv.Value.VoucherId, "Entered twice"));
        Assert.True(cancelled.IsSuccess, cancelled.Error);
        // The voucher now has its original entry and the mirror entry.
        Assert.Equal(2, (await Books.EntriesForAsync(host, pv.Value.VoucherId)).Count);
        // 8,500 + 4,000 put back = 12,500, and rent returns to 0.
        Assert.Equal(12_500m, await Books.BalanceAsync(host, "1101001"));
        Assert.Equal(0m, await Books.BalanceAsync(host, "6101002"));
        Assert.True((await host.SendAsync(new GetVoucherByIdQuery(pv.Value.VoucherId))).Value.IsCancelled);
        Assert.EndsWith("is already cancelled.", (await host.SendAsync(new CancelVoucherCommand(pv.Value.VoucherId))).Error);

        // Delete takes the receipt off the books and out of the list.
        var deleted = await host.SendAsync(new DeleteVoucherCommand(rv.Value.VoucherId));
        Assert.True(deleted.IsSuccess, deleted.Error);
        // 12,500 − 2,500 = 10,000 once the receipt is gone.
        Assert.Equal(10_000m, await Books.BalanceAsync(host, "1101001"));
        Assert.Equal(0, (await host.SendAsync(new CountVouchersQuery(VoucherKind.Receipt))).Value);
    }

    [Fact]
    public async Task Credit_note_posts_party_and_account_sides_and_cancel_undoes_it()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        var customer = (await host.SendAsync(new CreateCustomerCommand("C-1", "Lahore Stores"))).Value;
        var returns = await Books.AccountAsync(host, "4101099");

        // Without a party id the note is refused, even though the party kind is set.
        Assert.Equal("Choose the customer or supplier of the credit note.", (await host.SendAsync(new SaveVoucherCommand(null,
            VoucherKind.CreditNote, VoucherMode.General, DateTime.Today, Party: VoucherParty.Customer, Splits: [new(returns, 500m)]))).Error);
        // Two splits go to the same returns account, 300 + 200.
        var note = await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.CreditNote, VoucherMode.General, DateTime.Today,
            Party: VoucherParty.Customer, PartyId: customer, Splits: [new(returns, 300m, "Damaged"), new(returns, 200m, "Short")]));
        Assert.True(note.IsSuccess, note.Error);
        Assert.StartsWith("CN", note.Value.VoucherNumber);
        // The note makes one balanced 500 entry, and 1103001 goes to −500.
        Assert.Equal([(500m, 500m)], await Books.EntriesForAsync(host, note.Value.VoucherId));
        Assert.Equal(-500m, await Books.BalanceAsync(host, "1103001"));

        Assert.True((await host.SendAsync(new CancelVoucherCommand(note.Value.VoucherId))).IsSuccess);
        // Cancelling brings both sides back to 0.
        Assert.Equal(0m, await Books.BalanceAsync(host, "1103001"));
        Assert.Equal(0m, await Books.BalanceAsync(host, "4101099"));
    }

    [Fact]
    public async Task Open_bills_sales_tax_withholding_and_expense_claims_read_back()
    {
        await using var host = new TestHost();
        var shop = await E.Shop.OpenAsync(host);
        var today = DateTime.Today;
        var cash = await Books.AccountAsync(host, "1101001");
        // 5,000 goes into cash so the bills can be paid.
        E.Shop.Ok(await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Journal, VoucherMode.General, today,
            JournalLines: [new(cash, 5_000m, 0m), new(await Books.AccountAsync(host, "3101001"), 0m, 5_000m)])));
        // Each bill is 100 plus 18 of tax, so 118 is due. The first is dated yesterday, so it
        // lists first.
        var b1 = E.Shop.Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier, [new DocumentLineInput(shop.Widget, 10m, 10m)], TaxAmount: 18m, Date: today.AddDays(-1))));
        var b2 = E.Shop.Ok(await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier, [new DocumentLineInput(shop.Gadget, 5m, 20m)], TaxAmount: 18m, Date: today)));

        // Both bills are open, oldest first; a payment settles the first and part of the second.
        var open = E.Shop.Ok(await host.SendAsync(new GetVoucherOpenDocumentsQuery(VoucherKind.Payment, shop.Supplier)));
        Assert.Equal([(b1.Id, 118m), (b2.Id, 118m)], open.Select(d => (d.Id, d.BalanceDue)));
        // 118 clears the first bill and 18 goes to the second, 136 in all.
        var pv = E.Shop.Ok(await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Payment, VoucherMode.AgainstDocuments, today,
            CashBankAccountId: cash, PartyId: shop.Supplier, Allocations: [new(b1.Id, 118m), new(b2.Id, 18m)])));
        Assert.Equal("Against bill", E.Shop.Ok(await host.SendAsync(new GetVouchersQuery(VoucherKind.Payment))).Single().ModeLabel);
        open = E.Shop.Ok(await host.SendAsync(new GetVoucherOpenDocumentsQuery(VoucherKind.Payment, shop.Supplier)));
        // The first bill has dropped out of the list. The second has 18 paid and 118 − 18 = 100
        // due.
        Assert.Equal([(b2.Id, 18m, 100m)], open.Select(d => (d.Id, d.PaidAmount, d.BalanceDue)));
        // Opened again for editing, the voucher's own amounts are folded back.
        open = E.Shop.Ok(await host.SendAsync(new GetVoucherOpenDocumentsQuery(VoucherKind.Payment, shop.Supplier, pv.VoucherId)));
        Assert.Equal([(0m, 118m), (0m, 118m)], open.Select(d => (d.PaidAmount, d.BalanceDue)));
        // A journal has no open documents.
        Assert.Empty(E.Shop.Ok(await host.SendAsync(new GetVoucherOpenDocumentsQuery(VoucherKind.Journal, shop.Supplier))));
        // The supplier's opening balance heads the list only when asked for.
        E.Shop.Ok(await host.SendAsync(new SetPartyOpeningBalanceCommand(PartyKind.Supplier, shop.Supplier, today.AddDays(-10), 0m, 250m)));
        var first = E.Shop.Ok(await host.SendAsync(new GetVoucherOpenDocumentsQuery(VoucherKind.Payment, shop.Supplier, IncludeOpening: true)))[0];
        // The opening row carries the supplier's id as its Id.
        Assert.Equal((true, shop.Supplier, 250m), (first.IsOpeningBalance, first.Id, first.BalanceDue));

        // Sales tax withholding on half of the second bill: off until switched on in the company's settings.
        StWithholdingBill[] half = [new(b2.Id, 59m)];
        Assert.Equal(0m, E.Shop.Ok(await host.SendAsync(new GetSalesTaxWithholdingQuery(shop.Supplier, half, false))).Amount);
        var options = E.Shop.Ok(await host.SendAsync(new GetCompanyOptionsQuery()));
        E.Shop.Ok(await host.SendAsync(new SaveCompanyOptionsCommand(options with { WithholdingTax = options.WithholdingTax with { SalesTaxOnPayments = true } })));
        // With the setting on, the same bill gives 2.50 when the last argument is false, 0 when it
        // is true, and no amount when it is null.
        Assert.Equal(2.50m, E.Shop.Ok(await host.SendAsync(new GetSalesTaxWithholdingQuery(shop.Supplier, half, false))).Amount);
        Assert.Equal(0m, E.Shop.Ok(await host.SendAsync(new GetSalesTaxWithholdingQuery(shop.Supplier, half, true))).Amount);
        Assert.Null(E.Shop.Ok(await host.SendAsync(new GetSalesTaxWithholdingQuery(shop.Supplier, half, null))).Amount);

        // An expense claim, paid in part and then in full from Expense Claims Payable.
        var ali = E.Shop.Ok(await host.SendAsync(new CreateEmployeeCommand("E-01", "Ali Khan", "Clerk", 60_000m)));
        var fuel = await Books.AccountAsync(host, "6101003");
        Assert.Equal("Choose the employee who paid.", (await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.ExpenseClaim,
            VoucherMode.General, today, Splits: [new(fuel, 700m)]))).Error);
        // 700 + 300 makes a 1,000 claim owed to Ali.
        var claim = E.Shop.Ok(await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.ExpenseClaim, VoucherMode.General, today,
            EmployeeId: ali, Splits: [new(fuel, 700m, "Fuel"), new(await Books.AccountAsync(host, "6101002"), 300m, "Hotel")])));
        Assert.Equal("Ali Khan", E.Shop.Ok(await host.SendAsync(new GetVoucherPrintQuery(claim.VoucherId))).PartyName);
        var payable = await Books.AccountAsync(host, "2101006");
        // Each payment goes from cash to the claims payable account and names the claim it
        // settles.
        SaveVoucherCommand Pay(decimal amount) => new(null, VoucherKind.Payment, VoucherMode.General, today,
            CashBankAccountId: cash, Party: VoucherParty.OtherAccount, PartyId: payable, Amount: amount, SettlesVoucherId: claim.VoucherId);
        var part = E.Shop.Ok(await host.SendAsync(Pay(400m)));
        // After 400 is paid, 600 is left, so 700 is refused with the remaining balance in the
        // message.
        Assert.Equal($"{claim.VoucherNumber} has only 600.00 left to pay.", (await host.SendAsync(Pay(700m))).Error);
        var row = Assert.Single(E.Shop.Ok(await host.SendAsync(new GetExpenseClaimsQuery(OpenOnly: true))));
        Assert.Equal(("Ali Khan", 1_000m, 400m, 600m, "Part paid", part.VoucherNumber), (row.EmployeeName, row.Amount, row.Paid, row.Outstanding, row.StatusText, row.PaidBy));
        // The last 600 clears the claim: no open claims remain, and the full list shows it as
        // Paid.
        E.Shop.Ok(await host.SendAsync(Pay(600m)));
        Assert.Empty(E.Shop.Ok(await host.SendAsync(new GetExpenseClaimsQuery(OpenOnly: true))));
        Assert.Equal("Paid", Assert.Single(E.Shop.Ok(await host.SendAsync(new GetExpenseClaimsQuery()))).StatusText);
    }
}
