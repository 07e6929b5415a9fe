using Lornelor.Application.Features.Payroll;
using Lornelor.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.F.Staff;

namespace Lornelor.Tests.Jobs.F;

public sealed class PayrollRulesTests
{
    [Fact]
    public async Task Corrections_take_days_away_and_a_settlement_with_nothing_owed_posts_no_entry()
    {
        await using var host = new TestHost();
        var staff = await OpenAsync(host);
        var day = new DateTime(2025, 3, 1);

        // A correction may take days away, but not zero days.
        Ok(await host.SendAsync(new RecordLeaveCommand(staff.Sara, LeaveType.CasualId, LeaveEntryKind.Correction, day, day, -2.3m, "Over-credited")));
        Assert.Contains("Enter the days", (await host.SendAsync(new RecordLeaveCommand(staff.Sara, LeaveType.CasualId, LeaveEntryKind.Correction, day, day, 0.2m, null))).Error);
        var casual = Ok(await host.SendAsync(new GetLeaveBookQuery(day))).Employees.Single(e => e.EmployeeId == staff.Sara)
            .Types.Single(t => t.TypeId == LeaveType.CasualId);
        Assert.Equal(7.5m, casual.Balance);                     // 10 a year less 2.5 (half days only)

        // A payment account that is not a cash or bank account is refused.
        var leaving = DateTime.Today.AddDays(-2);
        var expense = await staff.Read(db => db.ChartOfAccounts.Where(a => a.Code == "6101001").Select(a => a.Id).SingleAsync());
        Assert.Contains("payment account", (await host.SendAsync(new PostFinalSettlementCommand(staff.Sara, leaving, leaving, "Retired", [], expense, null))).Error);

        // Every amount left at zero: the settlement is kept with no journal and the employee leaves.
        var id = Ok(await host.SendAsync(new PostFinalSettlementCommand(staff.Sara, leaving, leaving, "Retired", [new("other-add", 0m)], null, null)));
        var stored = await staff.Read(db => db.FinalSettlements.SingleAsync(f => f.Id == id));
        Assert.Null(stored.JournalEntryId);
        Assert.Equal(0m, stored.NetPay);
        Assert.StartsWith($"FS-{leaving:yyyyMM}-0001", stored.DocumentNumber);
        Assert.False(Ok(await host.SendAsync(new GetEmployeesQuery())).Single(e => e.Id == staff.Sara).IsActive);
        Ok(await host.SendAsync(new CancelFinalSettlementCommand(id, leaving)));
        Assert.True(Ok(await host.SendAsync(new GetEmployeesQuery())).Single(e => e.Id == staff.Sara).IsActive);
    }
}
