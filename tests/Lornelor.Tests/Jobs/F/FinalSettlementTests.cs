/*
 * Takes one leaver through a final settlement. First comes a draft worked out from salary, unused
 * leave, an open advance and the gratuity provision, then a posting with extra lines, then a
 * cancellation. Posting writes a balanced journal entry, recovers the advance, encashes the leave,
 * uses up the provision and deactivates the employee. Cancelling reverses the entry and restores
 * each of those. Every check after a step depends on the state the previous steps left.
 */
using Lornelor.Application.Features.Payroll;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.F.Staff;

namespace Lornelor.Tests.Jobs.F;

public sealed class FinalSettlementTests
{
    [Fact]
    public async Task Final_settlement_drafted_posted_and_cancelled()
    {
        await using var host = new TestHost();
        var staff = await OpenAsync(host, joined: new DateTime(2021, 1, 1));
        // Three days back keeps the leaving date in the past. The funding, the advance and the
        // gratuity opening are all dated before it.
        var leaving = DateTime.Today.AddDays(-3);
        var cash = await staff.FundCashAsync(1_000_000m, leaving.AddDays(-5));
        Ok(await host.SendAsync(new RecordEmployeeLoanCommand(staff.Ali, EmployeeLoanKind.Advance, EmployeeLoanEntry.Out, leaving.AddDays(-4), 10_000m, 0m, cash, null)));
        Ok(await host.SendAsync(new SetGratuityOpeningCommand(staff.Ali, 200_000m, leaving.AddDays(-4))));

        Assert.Contains("not found", (await host.SendAsync(new GetFinalSettlementDraftQuery(Guid.NewGuid(), leaving))).Error);
        var draft = Ok(await host.SendAsync(new GetFinalSettlementDraftQuery(staff.Ali, leaving)));
        // Returns the amount of the draft's one line with this key. A missing or repeated key
        // makes Single throw.
        decimal Of(string key) => draft.Lines.Single(l => l.Key == key).Amount;
        // Salary for the days worked in the leaving month, rounded to whole units away from zero.
        // For example, leaving on the 15th of a 30-day month gives 60,000 ÷ 30 × 15 = 30,000.
        Assert.Equal(Math.Round(60_000m / DateTime.DaysInMonth(leaving.Year, leaving.Month) * leaving.Day, 0, MidpointRounding.AwayFromZero), Of("salary"));
        Assert.Equal(14m, draft.LeaveDays);                 // the year's annual leave, unused
        Assert.Equal(28_000m, Of("leave"));                  // 14 days × 60,000 ÷ 30
        Assert.Equal(10_000m, Of("advances"));
        Assert.Equal(200_000m, draft.GratuityProvided);
        // A leaver marked inactive before the settlement still has the gratuity worked out.
        Ok(await host.SendAsync(new SetEmployeeActiveCommand(staff.Sara, false, leaving, "Resigned")));
        // Sara is made inactive on the leaving date itself, yet her draft still carries a positive
        // gratuity line.
        Assert.True(Ok(await host.SendAsync(new GetFinalSettlementDraftQuery(staff.Sara, leaving))).Lines.Single(l => l.Key == "gratuity").Amount > 0);

        // Post the draft's figures, with a notice deduction and a bonus line of the admin's own.
        List<SettlementAmount> amounts = [.. draft.Lines.Select(l => new SettlementAmount(l.Key, l.Amount)),
            new("notice", 1_000m), new("bonus", 5_000m)];
        Assert.Contains("not found", (await host.SendAsync(new PostFinalSettlementCommand(Guid.NewGuid(), leaving, leaving, "Resigned", amounts, null, null))).Error);
        var id = Ok(await host.SendAsync(new PostFinalSettlementCommand(staff.Ali, leaving, leaving, "Resigned", amounts, null, "Last day")));

        var settled = Assert.Single(Ok(await host.SendAsync(new GetFinalSettlementsQuery())));
        // Net is the draft's net less the 1,000 notice plus the 5,000 bonus. A key the draft never
        // produced, like bonus, is accepted as an addition.
        Assert.Equal(draft.Net - 1_000m + 5_000m, settled.NetPay);
        Assert.Contains(settled.Lines, l => l.Key == "bonus" && !l.IsDeduction);
        var entry = await staff.Read(db => db.FinalSettlements.Where(f => f.Id == id).Select(f => f.JournalEntryId).SingleAsync());
        var lines = await staff.Read(db => db.JournalEntryLines.Where(l => l.JournalEntryId == entry).ToListAsync());
        // Total debits must equal total credits.
        Assert.Equal(lines.Sum(l => l.DebitAmount), lines.Sum(l => l.CreditAmount));
        // The net pay leaves this account as credits.
        Assert.Equal(settled.NetPay, lines.Where(l => l.AccountCode == "1102001").Sum(l => l.CreditAmount));
        // The 10,000 advance is recovered as a credit here.
        Assert.Equal(10_000m, lines.Where(l => l.AccountCode == "1105002").Sum(l => l.CreditAmount));

        // The advance recovered in the settlement can't be cancelled on its own, which would reverse the whole settlement entry.
        var recovery = await staff.Read(db => db.EmployeeLoans.Where(l => l.Entry == EmployeeLoanEntry.Recovery).Select(l => l.Id).SingleAsync());
        // The settlement wrote this Recovery row. Cancelling it alone is refused because it shares
        // the settlement's entry.
        Assert.Contains("final settlement", (await host.SendAsync(new CancelEmployeeLoanCommand(recovery, leaving))).Error);

        // The books follow: advance recovered, leave encashed, provision used, employee gone.
        Assert.Equal(0m, Ok(await host.SendAsync(new GetEmployeeLoansQuery())).Single().Balance);
        Assert.Equal(0m, Ok(await host.SendAsync(new GetLeaveBookQuery(leaving))).Employees.Single(e => e.EmployeeId == staff.Ali)
            .Types.Single(t => t.TypeId == LeaveType.AnnualId).Balance);
        // The leave ledger's one row is the encashment, marked as part of the settlement.
        Assert.True(Assert.Single(Ok(await host.SendAsync(new GetLeaveLedgerQuery(staff.Ali)))).InSettlement);
        // The last row of the gratuity ledger shows the 200,000 provision used up.
        Assert.Equal(0m, Ok(await host.SendAsync(new GetGratuityLedgerQuery(staff.Ali)))[^1].Balance);
        Assert.False(Ok(await host.SendAsync(new GetEmployeesQuery())).Single(e => e.Id == staff.Ali).IsActive);

        // Cancelling reverses the entry and brings everything back.
        Ok(await host.SendAsync(new CancelFinalSettlementCommand(id, leaving)));
        // A second cancel of the same settlement fails.
        Assert.False((await host.SendAsync(new CancelFinalSettlementCommand(id, leaving))).IsSuccess);
        Assert.Empty(Ok(await host.SendAsync(new GetFinalSettlementsQuery())));
        Assert.Equal(10_000m, Ok(await host.SendAsync(new GetEmployeeLoansQuery())).Single().Balance);
        // The encashment row is gone rather than offset by a new row.
        Assert.Empty(Ok(await host.SendAsync(new GetLeaveLedgerQuery(staff.Ali))));
        Assert.Equal(200_000m, Ok(await host.SendAsync(new GetGratuityLedgerQuery(staff.Ali)))[^1].Balance);
        Assert.True(Ok(await host.SendAsync(new GetEmployeesQuery())).Single(e => e.Id == staff.Ali).IsActive);
        // With the settlement's entry reversed, this account's net debit is back at 1,000,000.
        Assert.Equal(1_000_000m, await staff.Read(db => db.JournalEntryLines.Where(l => !l.IsDeleted && l.AccountCode == "1102001")
            .SumAsync(l => l.DebitAmount - l.CreditAmount)));
    }
}
