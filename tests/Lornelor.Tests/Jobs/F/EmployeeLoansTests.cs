/*
 * Drives the employee loan and advance features end to end through the test host's SendAsync. Ali
 * takes an advance and a loan, paid out from a funded cash account, and repays part of the loan in
 * cash. A posted payroll run then recovers from his pay, and the result is read back from the
 * loans book, the ledger and the salary slip. Each step relies on the balances left by the steps
 * before it, so the order of sends matters. A second test records a loan carried in from before
 * without a cash account, and checks that no journal line reaches the account the first test
 * totals.
 */
using Lornelor.Application.Features.Payroll;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.F.Staff;

namespace Lornelor.Tests.Jobs.F;

public sealed class EmployeeLoansTests
{
    [Fact]
    public async Task Loans_and_advances_come_off_the_following_runs()
    {
        await using var host = new TestHost();
        var staff = await OpenAsync(host);
        // This is the first of the month before today's, so the run's pay day at its end is
        // already past. The funding and the loans, dated a day or two earlier, fall before the
        // month starts.
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        var cash = await staff.FundCashAsync(500_000m, month.AddDays(-2));

        var advance = Ok(await host.SendAsync(new RecordEmployeeLoanCommand(staff.Ali, EmployeeLoanKind.Advance, EmployeeLoanEntry.Out, month.AddDays(-1), 10_000m, 0m, cash, "Eid")));
        Ok(await host.SendAsync(new RecordEmployeeLoanCommand(staff.Ali, EmployeeLoanKind.Loan, EmployeeLoanEntry.Out, month.AddDays(-1), 30_000m, 5_000m, cash, "Bike")));
        // Sara's Out entry has a null cash account, so it is refused and records nothing.
        Assert.Contains("Pick the cash", (await host.SendAsync(new RecordEmployeeLoanCommand(staff.Sara, EmployeeLoanKind.Loan, EmployeeLoanEntry.Out, month, 1_000m, 0m, null, null))).Error);
        // Paid back in cash: no more than is owed.
        Assert.Contains("no more than", (await host.SendAsync(new RecordEmployeeLoanCommand(staff.Ali, EmployeeLoanKind.Loan, EmployeeLoanEntry.In, month, 40_000m, 0m, cash, null))).Error);
        // After this 2,000 repayment the loan stands at 28,000. The 40,000 above was refused
        // because only 30,000 was owed.
        Ok(await host.SendAsync(new RecordEmployeeLoanCommand(staff.Ali, EmployeeLoanKind.Loan, EmployeeLoanEntry.In, month, 2_000m, 0m, cash, null)));
        // The 4,000 instalment replaces the 5,000 given when the loan was recorded, as
        // NextLoanRecovery shows below.
        Ok(await host.SendAsync(new SetEmployeeLoanInstalmentCommand(staff.Ali, EmployeeLoanKind.Loan, 4_000m)));

        var book = Ok(await host.SendAsync(new GetEmployeeLoansQuery())).Single();
        Assert.Equal(10_000m, book.AdvanceBalance);
        Assert.Equal(28_000m, book.LoanBalance);
        Assert.Equal(4_000m, book.NextLoanRecovery);

        // The month's run takes the advance in full and the loan's instalment.
        var runId = Ok(await host.SendAsync(new CreatePayrollRunCommand(month)));
        var ali = Ok(await host.SendAsync(new GetPayrollRunQuery(runId))).Lines.Single(l => l.EmployeeId == staff.Ali);
        // 14,000 is the whole 10,000 advance plus the 4,000 instalment, and 46,000 + 14,000 =
        // 60,000 before recoveries.
        Assert.Equal(14_000m, ali.Recoveries);
        Assert.Equal(46_000m, ali.Net);
        Ok(await host.SendAsync(new PostPayrollRunCommand(runId, month.AddMonths(1).AddDays(-1))));

        book = Ok(await host.SendAsync(new GetEmployeeLoansQuery())).Single();
        Assert.Equal(0m, book.AdvanceBalance);
        // 28,000 less the 4,000 instalment that the posted run recovered.
        Assert.Equal(24_000m, book.LoanBalance);
        var ledger = Ok(await host.SendAsync(new GetEmployeeLoanLedgerQuery(staff.Ali)));
        // Five rows: the three entries recorded successfully above and two from the run. The
        // refused sends add none.
        Assert.Equal(5, ledger.Count);
        Assert.Equal((0m, 24_000m), (ledger[^1].AdvanceBalance, ledger[^1].LoanBalance));
        // Cash repaid and payroll recoveries both count as recovered: 2,000 + 14,000.
        Assert.Equal(2_000m + 14_000m, ledger.Sum(l => l.Recovered));
        // The slip's loan balance counts the repayment paid in as well.
        Assert.Equal(24_000m, Ok(await host.SendAsync(new GetSalarySlipsQuery(RunId: runId))).Single(s => s.EmployeeId == staff.Ali).Loans!.Loan);

        // An advance already taken back can't be cancelled; a fresh one can, and its entry is reversed.
        Assert.Contains("taken back", (await host.SendAsync(new CancelEmployeeLoanCommand(advance, month))).Error);
        // No run has recovered this new 3,000 advance for Sara, so it can be cancelled.
        var fresh = Ok(await host.SendAsync(new RecordEmployeeLoanCommand(staff.Sara, EmployeeLoanKind.Advance, EmployeeLoanEntry.Out, month, 3_000m, 0m, cash, null)));
        Ok(await host.SendAsync(new CancelEmployeeLoanCommand(fresh, month)));
        // The account's net debit must be exactly the 24,000 Ali still owes. So the cancelled
        // 3,000 and the recovered 10,000 advance leave nothing on it.
        Assert.Equal(0m, await staff.Read(db => db.JournalEntryLines.Where(l => !l.IsDeleted && l.AccountCode == "1105002")
            .SumAsync(l => l.DebitAmount - l.CreditAmount)) - 24_000m);
    }

    [Fact]
    public async Task A_loan_from_before_is_owed_without_moving_cash()
    {
        await using var host = new TestHost();
        var staff = await OpenAsync(host);
        // A brought-forward entry takes no cash account. It only sets what is owed.
        Ok(await host.SendAsync(new RecordEmployeeLoanCommand(staff.Sara, EmployeeLoanKind.Loan, EmployeeLoanEntry.BalanceBroughtForward, new DateTime(2024, 6, 30), 30_000m, 5_000m, null, "Old loan")));
        Assert.Equal(30_000m, Ok(await host.SendAsync(new GetEmployeeLoansQuery())).Single().LoanBalance);
        Assert.False(await staff.Read(db => db.JournalEntryLines.AnyAsync(l => l.AccountCode == "1105002")));
    }
}
