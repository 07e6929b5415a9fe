/*
 * Recurring voucher schedules are saved against an existing voucher, and processing the due
 * periods posts a copy of that voucher for each one. The first test covers catching up missed
 * periods, posting only once per period, the schedule list, stopping, and a schedule whose source
 * has been cancelled. The second test schedules four voucher kinds from today. Its account
 * balances then come out at twice each source's postings. Account ids and balances come from the
 * Books helper by account code.
 */
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.CostCentres;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Payroll;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.C;

/// <summary>A recurring voucher posts once per due period, catching up missed ones.</summary>
public class RecurringVouchersTests
{
    [Fact]
    public async Task Due_periods_post_once_each_and_stop_ends_the_schedule()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        var rent = await Books.AccountAsync(host, "6101002");
        var accrued = await Books.AccountAsync(host, "2101002");
        // Starting a month back makes last month's run and this month's run both due at the first
        // processing.
        var start = DateTime.Today.AddMonths(-1);
        var source = await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Journal, VoucherMode.General, start,
            JournalLines: [new(rent, 1_000m, 0m, "Rent"), new(accrued, 0m, 1_000m, "Rent due")], Narration: "Monthly rent"));
        Assert.True(source.IsSuccess, source.Error);

        // A schedule for a voucher that does not exist is refused.
        Assert.True((await host.SendAsync(new SaveRecurringVoucherCommand(null, Guid.NewGuid(), RecurringFrequency.Monthly, start, null))).IsFailure);
        var schedule = await host.SendAsync(new SaveRecurringVoucherCommand(null, source.Value.VoucherId, RecurringFrequency.Monthly, start, null));
        Assert.True(schedule.IsSuccess, schedule.Error);
        // An id that matches no schedule gives "Not found." instead of creating one.
        Assert.Equal("Not found.", (await host.SendAsync(new SaveRecurringVoucherCommand(Guid.NewGuid(), source.Value.VoucherId, RecurringFrequency.Monthly, start, null))).Error);

        // Last month's and this month's runs are both due: two vouchers, then nothing more this month.
        var made = await host.SendAsync(new ProcessDueRecurringVouchersCommand());
        Assert.True(made.IsSuccess, made.Error);
        Assert.Equal(2, made.Value.Count);
        // Run again the same day, nothing is due, because each period posts once.
        Assert.Empty((await host.SendAsync(new ProcessDueRecurringVouchersCommand())).Value);
        // 3,000 is the source's 1,000 plus the two copies at 1,000 each, on both the rent side and
        // the accrued side.
        Assert.Equal(3_000m, await Books.BalanceAsync(host, "6101002"));
        Assert.Equal(3_000m, await Books.BalanceAsync(host, "2101002"));

        var row = Assert.Single((await host.SendAsync(new GetRecurringVouchersQuery())).Value);
        // The made list holds voucher numbers, and the last of them is the schedule's last
        // voucher. After two runs, the next run falls two months after the start.
        Assert.Equal((2, made.Value[1], start.AddMonths(2), "Every month"), (row.TimesMade, row.LastVoucherNumber, row.NextRunOn, row.EveryText));

        Assert.True((await host.SendAsync(new StopRecurringVoucherCommand(schedule.Value))).IsSuccess);
        // Stopping keeps the schedule in the list but marks it inactive.
        Assert.False(Assert.Single((await host.SendAsync(new GetRecurringVouchersQuery())).Value).IsActive);

        // A due schedule whose source has since been cancelled posts nothing and stops.
        Assert.True((await host.SendAsync(new SaveRecurringVoucherCommand(null, source.Value.VoucherId, RecurringFrequency.Monthly, start, null))).IsSuccess);
        Assert.True((await host.SendAsync(new CancelVoucherCommand(source.Value.VoucherId))).IsSuccess);
        // With its source cancelled, the new due schedule posts nothing and becomes inactive, like
        // the stopped one.
        Assert.Empty((await host.SendAsync(new ProcessDueRecurringVouchersCommand())).Value);
        Assert.All((await host.SendAsync(new GetRecurringVouchersQuery())).Value, r => Assert.False(r.IsActive));
    }

    [Fact]
    public async Task Split_and_withholding_payments_a_transfer_and_an_expense_claim_repeat_as_saved()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        var (cash, capital) = (await Books.AccountAsync(host, "1101001"), await Books.AccountAsync(host, "3101001"));
        var (rent, power) = (await Books.AccountAsync(host, "6101002"), await Books.AccountAsync(host, "6101003"));
        var today = DateTime.Today;
        // Cash gets 5,000 from capital first, so the payments have funds to draw on.
        await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Journal, VoucherMode.General, today,
            JournalLines: [new(cash, 5_000m, 0m), new(capital, 0m, 5_000m)]));
        var centre = (await host.SendAsync(new SaveCostCentreCommand(null, "LHR", "Lahore"))).Value;
        var pv = await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Payment, VoucherMode.General, today,
            CashBankAccountId: cash, Party: VoucherParty.OtherAccount, Splits: [new(rent, 1_000m), new(power, 500m)], SalesTax: 100m, CostCentreId: centre));
        var wht = await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Payment, VoucherMode.General, today, CashBankAccountId: cash,
            Party: VoucherParty.Supplier, PartyId: (await host.SendAsync(new CreateSupplierCommand("S-1", "Acme"))).Value,
            Amount: 100m, Withholding: 5m, WithholdingSection: "153(1)(a)"));
        var tv = await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Transfer, VoucherMode.General, today,
            CashBankAccountId: cash, ToAccountId: await Books.AccountAsync(host, "1101002"), Amount: 300m));
        var ali = (await host.SendAsync(new CreateEmployeeCommand("E-01", "Ali Khan", "Clerk", 60_000m))).Value;
        var claim = await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.ExpenseClaim, VoucherMode.General, today, EmployeeId: ali,
            Splits: [new(await Books.AccountAsync(host, "6101008"), 300m, "Taxi"), new(await Books.AccountAsync(host, "6101004"), 200m)], SalesTax: 90m, CostCentreId: centre));
        foreach (var source in new[] { pv, tv, wht, claim })
            Assert.True((await host.SendAsync(new SaveRecurringVoucherCommand(null, source.Value.VoucherId, RecurringFrequency.Monthly, today, null))).IsSuccess);

        Assert.Equal(4, (await host.SendAsync(new ProcessDueRecurringVouchersCommand())).Value.Count);
        Assert.Equal((2_000m, 1_000m), (await Books.BalanceAsync(host, "6101002"), await Books.BalanceAsync(host, "6101003")));
        // The payment's 100 and the claim's 90 of sales tax are each posted twice: 2 × (100 + 90)
        // = 380.
        Assert.Equal(380m, await Books.BalanceAsync(host, "1106001"));
        // The claim's 300 and 200 heads are doubled to 600 and 400, and the payable side is 2 ×
        // (300 + 200 + 90) = 1,180.
        Assert.Equal((600m, 400m, 1_180m), (await Books.BalanceAsync(host, "6101008"), await Books.BalanceAsync(host, "6101004"), await Books.BalanceAsync(host, "2101006")));
        // Each claim, the source and its copy, leaves its full 590 outstanding.
        Assert.All((await host.SendAsync(new GetExpenseClaimsQuery())).Value, c => Assert.Equal(("Ali Khan", 590m), (c.EmployeeName, c.Outstanding)));
        // The 300 transfer posted twice is 600, and the 5 withheld posted twice is 10.
        Assert.Equal(600m, await Books.BalanceAsync(host, "1101002"));
        Assert.Equal(10m, await Books.BalanceAsync(host, "2103002"));
        // Only the payment and the claim name the centre. Eight live lines over those two and
        // their copies therefore mean each copy keeps the source's tagged lines.
        Assert.Equal(8, await host.WithScopeAsync(sp => sp.GetRequiredService<IApplicationDbContext>().JournalEntryLines
            .CountAsync(l => l.CostCentreId == centre && !l.IsDeleted)));
    }
}
