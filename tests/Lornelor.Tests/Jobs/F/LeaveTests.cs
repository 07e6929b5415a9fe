/*
 * Exercises the leave features: the policy and its types, leave recorded by dates or by days,
 * corrections, the checks that refuse bad entries, and cancellation, all read back through the
 * leave book and ledger. A second test asks for the book of a year before an employee joined. A
 * third posts a payroll run to show that leave taken is not counted as absence on the slip.
 */
using Lornelor.Application.Features.Attendance;
using Lornelor.Application.Features.Payroll;
using Lornelor.Domain.Entities;
using Xunit;
using static Lornelor.Tests.Jobs.F.Staff;

namespace Lornelor.Tests.Jobs.F;

public sealed class LeaveTests
{
    [Fact]
    public async Task Leave_recorded_and_cancelled_shows_in_book_and_ledger()
    {
        await using var host = new TestHost();
        var staff = await OpenAsync(host);
        var asOf = new DateTime(2025, 3, 31);

        // The policy: the built-in types plus one of the company's own; two types of one name are refused.
        var book = Ok(await host.SendAsync(new GetLeaveBookQuery(asOf)));
        // The built-in types, reused so that the saves below keep them.
        var types = book.Options.AllTypes.ToList();
        // A lower-case annual is refused alongside the existing types, so names are matched
        // regardless of case.
        Assert.Contains("two leave types", (await host.SendAsync(new SaveLeaveOptionsCommand(book.Options with { Types = [.. types, new LeaveType { Name = "annual" }] }))).Error);
        // Study allows 5 days a year, and its row below shows all 5 left.
        Ok(await host.SendAsync(new SaveLeaveOptionsCommand(book.Options with { Types = [.. types, new LeaveType { Name = "Study", DaysPerYear = 5 }] })));

        // Three working days of annual leave, worked out from the dates (Mon–Wed), and two added by a correction.
        var annual = Ok(await host.SendAsync(new RecordLeaveCommand(staff.Ali, LeaveType.AnnualId, LeaveEntryKind.Leave, new(2025, 3, 3), new(2025, 3, 5), null, "Wedding")));
        // This correction adds 2 days, which the book shows as the opening.
        Ok(await host.SendAsync(new RecordLeaveCommand(staff.Ali, LeaveType.AnnualId, LeaveEntryKind.Correction, new(2025, 3, 1), new(2025, 3, 1), 2m, "Carried in")));
        var sick = Ok(await host.SendAsync(new RecordLeaveCommand(staff.Ali, LeaveType.SickId, LeaveEntryKind.Leave, new(2025, 3, 10), new(2025, 3, 11), 2m, null)));
        // Mistakes its code checks for: a clash, more paid days than are left, encashment by hand.
        Assert.Contains("already on", (await host.SendAsync(new RecordLeaveCommand(staff.Ali, LeaveType.CasualId, LeaveEntryKind.Leave, new(2025, 3, 5), new(2025, 3, 5), 1m, null))).Error);
        // Sara asks for 11 paid days of Casual, more than she has left, so the request is refused.
        Assert.Contains("day(s) of Casual", (await host.SendAsync(new RecordLeaveCommand(staff.Sara, LeaveType.CasualId, LeaveEntryKind.Leave, new(2025, 3, 3), new(2025, 3, 20), 11m, null))).Error);
        // Encashment is refused here; only a final settlement makes one.
        Assert.Contains("final settlement", (await host.SendAsync(new RecordLeaveCommand(staff.Ali, LeaveType.AnnualId, LeaveEntryKind.Encashment, new(2025, 3, 3), new(2025, 3, 3), 1m, null))).Error);

        var ali = Ok(await host.SendAsync(new GetLeaveBookQuery(asOf))).Employees.Single(e => e.EmployeeId == staff.Ali);
        var annualRow = ali.Types.Single(t => t.TypeId == LeaveType.AnnualId);
        // Balance 13 = 2 opening + 14 allocated − 3 taken.
        Assert.Equal((2m, 14m, 3m, 13m), (annualRow.Opening, annualRow.Allocated, annualRow.Taken, annualRow.Balance));
        // Sick leave has 6 days left after the 2 taken.
        Assert.Equal(6m, ali.Types.Single(t => t.TypeId == LeaveType.SickId).Balance);
        Assert.Contains(ali.Types, t => t.Name == "Study" && t.Balance == 5m);

        var ledger = Ok(await host.SendAsync(new GetLeaveLedgerQuery(staff.Ali)));
        // The annual leave, the correction and the sick leave. The refused entries add no rows.
        Assert.Equal(3, ledger.Count);
        Assert.Equal(3m, ledger.Single(l => l.EntryId == annual).Days);

        // Cancelled leave gives its days back; a second cancel finds nothing.
        Ok(await host.SendAsync(new CancelLeaveCommand(annual)));
        // The entry is already cancelled, so a second cancel fails.
        Assert.False((await host.SendAsync(new CancelLeaveCommand(annual))).IsSuccess);
        ali = Ok(await host.SendAsync(new GetLeaveBookQuery(asOf))).Employees.Single(e => e.EmployeeId == staff.Ali);
        // The 3 days come back: 2 + 14 = 16.
        Assert.Equal(16m, ali.Types.Single(t => t.TypeId == LeaveType.AnnualId).Balance);
        Assert.Equal(2, Ok(await host.SendAsync(new GetLeaveLedgerQuery(staff.Ali))).Count);
        Assert.NotEqual(Guid.Empty, sick);
    }

    [Fact]
    public async Task Leave_book_of_a_year_before_someone_joined_shows_them_with_nothing()
    {
        await using var host = new TestHost();
        // The staff open as joining on 2026-01-01, after the book's date below.
        var staff = await OpenAsync(host, new DateTime(2026, 1, 1));

        var ali = Ok(await host.SendAsync(new GetLeaveBookQuery(new DateTime(2025, 12, 31)))).Employees.Single(e => e.EmployeeId == staff.Ali);
        // Ali is listed even though he had not yet joined, with no balance.
        Assert.Equal(0m, ali.Balance);
    }

    [Fact]
    public async Task Salary_slip_shows_paid_leave_as_leave_not_absence()
    {
        await using var host = new TestHost();
        var staff = await OpenAsync(host);
        // Links Ali to attendance id 8 so the punches below count as his.
        Ok(await host.SendAsync(new SetAttendanceIdsCommand([new EmployeeAttendanceId(staff.Ali, "8")])));
        // An in punch and an out punch on Monday 3 March make the one day worked.
        Ok(await host.SendAsync(new SaveAttendancePunchesCommand([new("8", new(2025, 3, 3, 9, 0, 0)), new("8", new(2025, 3, 3, 18, 0, 0))], "ATTD-39")));
        // Tuesday 4 and Wednesday 5 March as annual leave, with the days worked out from the
        // dates.
        Ok(await host.SendAsync(new RecordLeaveCommand(staff.Ali, LeaveType.AnnualId, LeaveEntryKind.Leave, new(2025, 3, 4), new(2025, 3, 5), null, null)));
        await staff.FundCashAsync(1_000_000m, new DateTime(2025, 3, 1));
        // March 2025 has 31 days and five Sundays, which matches the 26 working days the absence
        // count starts from.
        var runId = Ok(await host.SendAsync(new CreatePayrollRunCommand(new DateTime(2025, 3, 1))));
        Ok(await host.SendAsync(new PostPayrollRunCommand(runId, new DateTime(2025, 3, 31))));

        var slip = Ok(await host.SendAsync(new GetSalarySlipsQuery(RunId: runId))).Single(s => s.EmployeeId == staff.Ali);
        Assert.Equal(23, slip.Attendance!.Absent);   // 26 working days less the day worked and two of annual leave
    }
}
