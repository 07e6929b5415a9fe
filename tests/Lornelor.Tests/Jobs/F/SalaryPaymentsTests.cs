/*
 * Checks salary payments from cash in hand. A payment is refused when its deductions exceed the
 * gross, and a manual gross less deductions settles as the net. A payment worked out for a month
 * nets Sara's payroll after EOBI, and a second worked payment for the same month is refused. The
 * payment's journal must balance. Staff.OpenAsync sets up the two employees and funds the cash
 * first.
 */
using Lornelor.Application.Features.Payroll;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.F.Staff;

namespace Lornelor.Tests.Jobs.F;

public sealed class SalaryPaymentsTests
{
    [Fact]
    public async Task Salary_payment_settles_net_pay()
    {
        await using var host = new TestHost();
        var staff = await OpenAsync(host);
        var day = DateTime.Today.AddDays(-2);
        // Funding is dated the day before the payments, so the cash is already in the books on the
        // payment date.
        var cash = await staff.FundCashAsync(500_000m, day.AddDays(-1));

        // Deductions above the gross are refused.
        Assert.Contains("between zero", (await host.SendAsync(new PaySalaryCommand(staff.Ali, cash, 1_000m, 2_000m, day))).Error);

        // The gross is 60,000 and the deductions are 2,000, so the net is 58,000. The journal
        // below debits 60,000 to the expense account and credits 58,000 to cash.
        var paid = Ok(await host.SendAsync(new PaySalaryCommand(staff.Ali, cash, 60_000m, 2_000m, day, "Salary")));
        Assert.Equal(58_000m, paid.NetAmount);
        // Worked out by the month: Sara's whole salary less her EOBI share, no tax set for her.
        Ok(await host.SendAsync(Payroll(staff.Sara, "Sara Malik", 90_000m, 10_000m, new DateTime(2020, 1, 1)) with { EobiApplies = true }));
        // With an amount of 0 and WorkOutTax on, the pay comes from her saved payroll. That is
        // 90,000 basic plus 10,000 allowances, or 100,000, less 370, which gives 99,630.
        var worked = Ok(await host.SendAsync(new PaySalaryCommand(staff.Sara, cash, 0m, Date: day, WorkOutTax: true, Month: day)));
        Assert.Equal(99_630m, worked.NetAmount);
        // The EOBI payable it opens sits under Trade and Other Payables (2101), as the payroll run's does.
        Assert.StartsWith("2101", await staff.Read(db => db.ChartOfAccounts.Where(a => a.Name == PayrollAccounts.EobiPayable).Select(a => a.Code).SingleAsync()));
        // This is the same request again, for the same month.
        Assert.Contains("already paid", (await host.SendAsync(new PaySalaryCommand(staff.Sara, cash, 0m, Date: day, WorkOutTax: true, Month: day))).Error);

        var recent = Ok(await host.SendAsync(new GetRecentSalaryPaymentsQuery()));
        // Only the two successful payments are listed; the two refused requests add nothing.
        Assert.Equal(2, recent.Count);
        var lines = await staff.Read(db => db.JournalEntryLines.Where(l => l.JournalEntryId == paid.JournalEntryId).ToListAsync());
        Assert.Equal(60_000m, lines.Where(l => l.AccountCode == "6101001").Sum(l => l.DebitAmount));
        Assert.Equal(58_000m, lines.Where(l => l.AccountCode == "1101001").Sum(l => l.CreditAmount));
        // Any line that carries the 2,000 of deductions has to make up the gap, so total debits
        // equal total credits.
        Assert.Equal(lines.Sum(l => l.DebitAmount), lines.Sum(l => l.CreditAmount));
    }
}
