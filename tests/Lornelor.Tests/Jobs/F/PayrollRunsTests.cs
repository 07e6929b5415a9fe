/*
 * Takes a payroll run through its life. It creates the month's draft, works out lines with a
 * bonus, saves, and posts to a balanced journal entry with salary payments. It then reopens the
 * run, posts it again and cancels it, and checks that salary payment numbers keep counting up. The
 * second test posts July and August for a taxed employee, then reopens July to check that its
 * income tax leaves out August's pay. Each step acts on the state the previous one left.
 */
using Lornelor.Application.Features.Payroll;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.F.Staff;

namespace Lornelor.Tests.Jobs.F;

public sealed class PayrollRunsTests
{
    [Fact]
    public async Task Payroll_run_post_reopen_cancel_and_slips()
    {
        await using var host = new TestHost();
        var staff = await OpenAsync(host);
        // The first of last month; payDay is the last day of that month.
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        var payDay = month.AddMonths(1).AddDays(-1);
        // Sara pays income tax by the slabs.
        Ok(await host.SendAsync(Payroll(staff.Sara, "Sara Malik", 90_000m, 10_000m, new DateTime(2020, 1, 1)) with { IncomeTaxApplies = true }));

        // A date inside the month creates that month's run.
        var runId = Ok(await host.SendAsync(new CreatePayrollRunCommand(month.AddDays(9))));
        // Asking again for the same month returns the same draft rather than a second run.
        Assert.Equal(runId, Ok(await host.SendAsync(new CreatePayrollRunCommand(month))));   // the month's draft again
        var run = Ok(await host.SendAsync(new GetPayrollRunQuery(runId)));
        // One line each for Ali and Sara.
        Assert.Equal(2, run.Lines.Count);

        // A bonus for Ali on the sheet, worked out then saved.
        var bonus = PayItems.Defaults.Single(i => i.Name == "Bonus");
        // Only Ali's input gets the 5,000 bonus; Sara's is passed through as it was.
        var inputs = run.Lines.Select(l => l.EmployeeId == staff.Ali
            ? l.Input with { Items = [PayItems.Line(bonus, 5_000m)] } : l.Input).ToList();
        // These edited inputs are worked out here and then passed again to the save below.
        var worked = Ok(await host.SendAsync(new WorkOutPayrollRunQuery(runId, inputs)));
        var ali = worked.Single(l => l.EmployeeId == staff.Ali);
        // 60,000 + 5,000 bonus. Nothing is deducted for Ali, so his net equals gross.
        Assert.Equal(65_000m, ali.GrossPay);
        Assert.Equal(65_000m, ali.Net);
        var sara = worked.Single(l => l.EmployeeId == staff.Sara);
        // 90,000 + 10,000.
        Assert.Equal(100_000m, sara.GrossPay);
        Assert.True(sara.IncomeTax > 0);
        Assert.Equal(sara.GrossPay - sara.TotalDeductions, sara.Net);
        var working = Ok(await host.SendAsync(new GetSalaryWorkingQuery(staff.Sara, month)));
        Assert.NotNull(working);

        run = Ok(await host.SendAsync(new SavePayrollRunCommand(runId, payDay, null, "May pay", inputs)));
        // 65,000 + 100,000.
        Assert.Equal(165_000m, run.TotalGross);
        // Sara's income tax is the only deduction across the run.
        Assert.Equal(165_000m - sara.IncomeTax, run.TotalNet);

        run = Ok(await host.SendAsync(new PostPayrollRunCommand(runId, payDay)));
        Assert.Equal(PayrollRunStatus.Posted, run.Status);
        // A run that is already posted can't be posted twice.
        Assert.Contains("posted already", (await host.SendAsync(new PostPayrollRunCommand(runId, payDay))).Error);
        var entry = run.JournalEntryId!.Value;
        var (salaries, dr, cr) = await staff.Read(async db =>
        {
            var lines = await db.JournalEntryLines.Where(l => l.JournalEntryId == entry && !l.IsDeleted).ToListAsync();
            // Sums the debits on account 6101001 and both sides of the whole entry, skipping
            // deleted lines.
            return (lines.Where(l => l.AccountCode == "6101001").Sum(l => l.DebitAmount), lines.Sum(l => l.DebitAmount), lines.Sum(l => l.CreditAmount));
        });
        Assert.Equal(165_000m, salaries);   // basic, allowances and the bonus (no account of its own)
        // The entry balances.
        Assert.Equal(dr, cr);

        var slips = Ok(await host.SendAsync(new GetSalarySlipsQuery(RunId: runId)));
        Assert.Equal(2, slips.Count);
        Assert.Contains(slips.Single(s => s.EmployeeId == staff.Ali).Earnings, e => e.Name == "Bonus" && e.Amount == 5_000m);
        Assert.Single(Ok(await host.SendAsync(new GetPayrollRunsQuery())));

        // Reopen reverses the entry and takes the payments off; the run is a draft again.
        run = Ok(await host.SendAsync(new ReopenPayrollRunCommand(runId, payDay)));
        Assert.Equal(PayrollRunStatus.Draft, run.Status);
        // Reopening leaves no salary payment that isn't deleted.
        Assert.Equal(0, await staff.Read(db => db.SalaryPayments.CountAsync(p => !p.IsDeleted)));
        // The run is already a draft, so a second reopen fails.
        Assert.False((await host.SendAsync(new ReopenPayrollRunCommand(runId, payDay))).IsSuccess);

        // Posted again, then cancelled; the new payments don't take the numbers of the ones taken off.
        Ok(await host.SendAsync(new PostPayrollRunCommand(runId, payDay)));
        // Counting deleted rows too, the 2 payments from the first posting and the 2 from the
        // second have 4 different numbers.
        Assert.Equal(4, await staff.Read(db => db.SalaryPayments.IgnoreQueryFilters().Select(p => p.DocumentNumber).Distinct().CountAsync()));
        Ok(await host.SendAsync(new CancelPayrollRunCommand(runId, payDay)));
        var summary = Ok(await host.SendAsync(new GetPayrollRunsQuery())).Single();
        // The run stays listed, with its status shown as Cancelled.
        Assert.Equal("Cancelled", summary.StatusText);
        Assert.Equal(0, await staff.Read(db => db.SalaryPayments.CountAsync(p => !p.IsDeleted)));
        var balance = await staff.Read(db => db.JournalEntryLines.Where(l => !l.IsDeleted && l.AccountCode == "6101001")
            .SumAsync(l => l.DebitAmount - l.CreditAmount));
        // Net zero after cancelling, because the entry's debits on this account were reversed.
        Assert.Equal(0m, balance);

        // A salary paid on its own afterwards takes the next number too.
        var cash = await staff.FundCashAsync(100_000m, payDay.AddDays(-1));
        // The two postings used four numbers, so this payment gets 00005 in the same month's
        // series.
        Assert.Equal($"SAL-{month:yyyyMM}-00005", Ok(await host.SendAsync(new PaySalaryCommand(staff.Ali, cash, 60_000m, 0m, payDay))).DocumentNumber);
    }

    [Fact]
    public async Task Reopened_earlier_month_taxes_only_pay_drawn_up_to_it()
    {
        await using var host = new TestHost();
        var staff = await OpenAsync(host);
        Ok(await host.SendAsync(Payroll(staff.Sara, "Sara Malik", 90_000m, 10_000m, new DateTime(2020, 1, 1)) with { IncomeTaxApplies = true }));
        await staff.FundCashAsync(1_000_000m, new DateTime(2025, 7, 1));
        // Creates the month's run and posts it on the month's last day.
        async Task<PayrollRunDto> Post(DateTime month) => Ok(await host.SendAsync(
            new PostPayrollRunCommand(Ok(await host.SendAsync(new CreatePayrollRunCommand(month))), month.AddMonths(1).AddDays(-1))));

        var july = await Post(new DateTime(2025, 7, 1));
        await Post(new DateTime(2025, 8, 1));
        // July worked again after August is paid: August is not counted as drawn before July.
        var reopened = Ok(await host.SendAsync(new ReopenPayrollRunCommand(july.Id, new DateTime(2025, 8, 31))));
        Assert.Equal(500m, july.Lines.Single(l => l.EmployeeId == staff.Sara).IncomeTax);   // 6,000 a year over 12
        // The tax is still 500 after reopening, so August's pay is not drawn into July's tax.
        Assert.Equal(500m, reopened.Lines.Single(l => l.EmployeeId == staff.Sara).IncomeTax);
    }
}
