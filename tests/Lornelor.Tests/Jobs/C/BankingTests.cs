/*
 * Exercises the banking commands on fresh books opened by OpenAsync, which signs up, adds a bank
 * account and journals 10,000 of capital into cash, dated today. The tests then add accounts and
 * post deposits, expenses and card charges. They check balances, the cash book and the
 * reconciliation worksheet, tracing each figure from the opening 10,000.
 */
using Lornelor.Application.Features.Banking;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;
using Xunit;

namespace Lornelor.Tests.Jobs.C;

/// <summary>Bank, cash and expense accounts; the cash book; bank reconciliation.</summary>
public class BankingTests
{
    /// <summary>Signs up, opens a bank account and puts 10,000 of capital in cash.</summary>
    static async Task<(Guid Cash, Guid Bank)> OpenAsync(TestHost host)
    {
        await host.SignUpAsync();
        var cash = await Books.AccountAsync(host, "1101001");
        var bank = await host.SendAsync(new AddBankAccountCommand("Meezan Current A/C"));
        Assert.True(bank.IsSuccess, bank.Error);
        // Debits cash by 10,000 and credits 3101001 by 10,000, dated today.
        var jv = await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Journal, VoucherMode.General, DateTime.Today,
            JournalLines: [new(cash, 10_000m, 0m), new(await Books.AccountAsync(host, "3101001"), 0m, 10_000m)]));
        Assert.True(jv.IsSuccess, jv.Error);
        return (cash, bank.Value.Id);
    }

    [Fact]
    public async Task Bank_cash_expense_and_liability_accounts_are_added_and_listed()
    {
        await using var host = new TestHost();
        var (cash, bank) = await OpenAsync(host);
        // An account flagged as cash gets a code starting 1101, while a bank account's code starts
        // 1102.
        var till = await host.SendAsync(new AddBankAccountCommand("Shop Till", IsCash: true));
        Assert.True(till.IsSuccess, till.Error);
        Assert.True(till.Value.IsCash);
        Assert.StartsWith("1101", till.Value.Code);
        // A blank name fails.
        Assert.True((await host.SendAsync(new AddBankAccountCommand("  "))).IsFailure);

        var accounts = (await host.SendAsync(new GetBankAccountsQuery())).Value;
        // The bank account opened by OpenAsync is listed as not cash.
        Assert.Contains(accounts, a => a.Id == bank && !a.IsCash && a.Code.StartsWith("1102"));
        Assert.Contains(accounts, a => a.Id == cash && a.IsCash && a.CurrentBalance == 10_000m);

        var courier = await host.SendAsync(new AddExpenseAccountCommand("Courier Charges"));
        Assert.True(courier.IsSuccess, courier.Error);
        Assert.Equal("6101009", courier.Value.Code);
        Assert.Contains((await host.SendAsync(new GetExpenseAccountsQuery())).Value, a => a.Id == courier.Value.Id);
        Assert.Contains((await host.SendAsync(new GetLiabilityAccountsQuery())).Value, a => a.Code == "2104002");

        var on = await host.SendAsync(new GetCashBankBalanceOnQuery(cash, DateTime.Today));
        Assert.Equal(10_000m, on.Value.Balance);
        // The opening journal is dated today, so the balance on yesterday is 0.
        Assert.Equal(0m, (await host.SendAsync(new GetCashBankBalanceOnQuery(cash, DateTime.Today.AddDays(-1)))).Value.Balance);
    }

    [Fact]
    public async Task Deposits_expenses_and_card_charges_post_both_sides_and_show_in_the_cash_book()
    {
        await using var host = new TestHost();
        var (cash, bank) = await OpenAsync(host);
        var courier = await Books.AccountAsync(host, "6101004");
        var card = await Books.AccountAsync(host, "2104002");
        var today = DateTime.Today;

        // A deposit from an account into itself is refused.
        Assert.Equal("The source and destination accounts must be different.",
            (await host.SendAsync(new RecordBankDepositCommand(today, cash, cash, 100m))).Error);
        var deposit = await host.SendAsync(new RecordBankDepositCommand(today, cash, bank, 3_000m, "DS-1", "Takings banked"));
        Assert.True(deposit.IsSuccess, deposit.Error);
        var expense = await host.SendAsync(new RecordExpensePaymentCommand(today, bank, courier, 500m, "TCS"));
        Assert.True(expense.IsSuccess, expense.Error);
        var charge = await host.SendAsync(new RecordCreditCardChargeCommand(today, card, courier, 700m, "Stationer"));
        Assert.True(charge.IsSuccess, charge.Error);
        var paid = await host.SendAsync(new RecordCreditCardPaymentCommand(today, card, bank, 700m));
        Assert.True(paid.IsSuccess, paid.Error);

        // Cash: 10,000 - 3,000 deposited = 7,000.
        Assert.Equal(7_000m, await Books.BalanceAsync(host, "1101001"));
        // The expense account takes the 500 paid from the bank plus the 700 charged to the card,
        // which makes 1,200.
        Assert.Equal(1_200m, await Books.BalanceAsync(host, "6101004"));
        // The card is charged 700 and paid 700, which leaves 0.
        Assert.Equal(0m, await Books.BalanceAsync(host, "2104002"));
        // Bank: 3,000 in, then 500 of expense and a 700 card payment out, which leaves 1,800.
        Assert.Equal(1_800m, (await host.SendAsync(new GetCashBankBalanceOnQuery(bank, today))).Value.Balance);

        var book = (await host.SendAsync(new GetCashbookEntriesQuery())).Value;
        // The card charge touches no cash account, so it stays out of the cash book.
        Assert.Equal([500m, 700m, 3_000m], book.Select(e => e.Amount).Order().ToList());
        // Of the day's entries, only the deposit is a cash receipt.
        var recent = (await host.SendAsync(new GetRecentCashbookEntriesQuery(JournalEntryType.CashReceipt))).Value;
        Assert.Equal(deposit.Value, Assert.Single(recent).Id);
    }

    [Fact]
    public async Task Reconciliation_lists_uncleared_lines_and_completing_it_clears_them()
    {
        await using var host = new TestHost();
        var (cash, bank) = await OpenAsync(host);
        var today = DateTime.Today;
        await host.SendAsync(new RecordBankDepositCommand(today, cash, bank, 3_000m));
        await host.SendAsync(new RecordExpensePaymentCommand(today, bank, await Books.AccountAsync(host, "6101004"), 400m));

        var sheet = (await host.SendAsync(new GetReconciliationWorksheetQuery(bank, today))).Value;
        // Nothing has been reconciled before, so the worksheet starts at 0.
        Assert.Equal(0m, sheet.BeginningBalance);
        // The deposit shows as a 3,000 debit and the expense as a 400 credit, and both are
        // uncleared.
        Assert.Equal([(3_000m, 0m), (0m, 400m)], sheet.OutstandingLines.Select(l => (l.Debit, l.Credit)).OrderByDescending(x => x.Item1).ToList());
        var ids = sheet.OutstandingLines.Select(l => l.JournalEntryLineId).ToList();

        var off = await host.SendAsync(new CompleteBankReconciliationCommand(bank, today, 2_700m, ids));
        // Clearing both lines gives 0 + 3,000 - 400 = 2,600, so a statement balance of 2,700 is
        // 100 out.
        Assert.StartsWith("Reconciliation is off by 100", off.Error);
        var done = await host.SendAsync(new CompleteBankReconciliationCommand(bank, today, 2_600m, ids));
        Assert.True(done.IsSuccess, done.Error);
        // At 2,600, both lines clear.
        Assert.Equal((2, 2_600m), (done.Value.LineCount, done.Value.ClearedBalance));

        // Cleared lines leave the worksheet.
        Assert.Empty((await host.SendAsync(new GetReconciliationWorksheetQuery(bank, today))).Value.OutstandingLines);
        var list = (await host.SendAsync(new GetBankReconciliationsQuery(bank))).Value;
        Assert.Equal(ReconciliationStatus.Completed, Assert.Single(list).Status);
        // Lines that are already cleared can't be reconciled again.
        Assert.StartsWith("One or more lines were already reconciled",
            (await host.SendAsync(new CompleteBankReconciliationCommand(bank, today, 2_600m, ids))).Error);
    }
}
