/*
 * Feeds an attendance machine's punches through to payroll. Options, machine numbers, an exempt
 * employee and an ignored card are set up first. The punches are then saved and read back as a
 * March sheet of days, lates and overtime. Finally the sheet is applied to that month's draft
 * payroll run, where unpaid days and overtime hours set the salary cut and an Overtime item.
 */
using Lornelor.Application.Features.Attendance;
using Lornelor.Application.Features.Payroll;
using Xunit;
using static Lornelor.Tests.Jobs.F.Staff;

namespace Lornelor.Tests.Jobs.F;

public sealed class AttendancePunchesTests
{
    static readonly DateTime March = new(2025, 3, 1);

    [Fact]
    public async Task Punches_make_days_and_the_sheet_goes_to_payroll()
    {
        await using var host = new TestHost();
        var staff = await OpenAsync(host);
        var options = Ok(await host.SendAsync(new GetAttendanceOptionsQuery()));
        Ok(await host.SendAsync(new SaveAttendanceOptionsCommand(options with { PayOvertime = true })));
        Ok(await host.SendAsync(new SetAttendanceIdsCommand([new EmployeeAttendanceId(staff.Ali, "8")])));
        Ok(await host.SendAsync(new SetEmployeeAttendanceRuleCommand(staff.Sara, new EmployeeAttendanceRule { Exempt = true })));
        Ok(await host.SendAsync(new IgnoreMachinePeopleCommand(["77"])));

        DateTime At(int day, int h, int m = 0) => new(2025, 3, day, h, m, 0);
        Assert.Equal(At(3, 9, 5), PunchFiles.ParseDateTime("20250303") + PunchFiles.ParseTime("0905"));   // a machine's yyyyMMdd and HHmm
        MachinePunch[] punches =
        [
            new("8", At(3, 9, 5)), new("8", At(3, 18)),            // on time (inside the 15-minute grace)
            new("8", At(4, 9, 40)), new("8", At(4, 18)),           // late 40 minutes
            new("8", At(5, 9)), new("8", At(5, 9, 2)), new("8", At(5, 20)),   // a double tap; two hours over
            new("99", At(3, 9)), new("77", At(3, 9)),              // someone unknown, and the ignored test card
        ];
        var saved = Ok(await host.SendAsync(new SaveAttendancePunchesCommand(punches, "ATTD-39", [new("99", "Kamran"), new("8", "ALI")])));
        // That is nine punches less the ignored card's one. The unknown number's punch is kept,
        // and so is the double tap.
        Assert.Equal(8, saved.Added);
        // Saving the same punches again adds nothing and reports all 8 as already there.
        Assert.Equal(8, Ok(await host.SendAsync(new SaveAttendancePunchesCommand(punches, "ATTD-39"))).AlreadyThere);

        var sheet = Ok(await host.SendAsync(new GetAttendanceQuery(March)));
        var ali = sheet.Rows.Single(r => r.EmployeeId == staff.Ali).Summary;
        // March 2025 has 31 days, five of them Sundays, leaving 26.
        Assert.Equal(26, ali.WorkingDays);                     // Sundays off
        // Three of the 26 days have punches.
        Assert.Equal(23, ali.AbsentDays);
        Assert.Equal(1, ali.Lates);
        Assert.Equal(40, ali.LateMinutes);
        Assert.Equal(2m, ali.Days.Single(d => d.Date.Day == 5).OvertimeHours);
        // Being exempt keeps this employee's absences at zero.
        Assert.Equal(0, sheet.Rows.Single(r => r.EmployeeId == staff.Sara).Summary.AbsentDays);   // not on the machine
        // The unknown number comes back under the name supplied with the first save.
        Assert.Equal("Kamran", Assert.Single(sheet.Unmatched).Name);

        // The sheet goes onto the month's draft payroll: unpaid days cut the salary, overtime is paid.
        var runId = Ok(await host.SendAsync(new CreatePayrollRunCommand(March)));
        Assert.Contains("below zero", (await host.SendAsync(new ApplyAttendanceToPayrollCommand(runId, [new(staff.Ali, -1m, 0m)]))).Error);
        // The figures sent are used as given: 3 unpaid days, not the sheet's 23 absences.
        var applied = Ok(await host.SendAsync(new ApplyAttendanceToPayrollCommand(runId, [new(staff.Ali, 3m, 2m), new(staff.Sara, 0m, 0m)])));
        Assert.Equal(2, applied.Updated);
        var hourly = 60_000m / 31 / 9;                          // calendar days, nine-hour day
        // 60 000 / 31 / 9 ≈ 215.05 an hour. Multiplied by 2 × 2 that is ≈ 860.22, which rounds to
        // 860.
        Assert.Equal(Math.Round(hourly * 2 * 2, 0, MidpointRounding.AwayFromZero), applied.OvertimePay);
        var line = Ok(await host.SendAsync(new GetPayrollRunQuery(runId))).Lines.Single(l => l.EmployeeId == staff.Ali);
        Assert.Equal(3m, line.UnpaidDays);
        Assert.True(line.SalaryCuts > 0);
        Assert.Contains(line.Items, i => i.Name == "Overtime" && i.Amount == applied.OvertimePay);
    }
}
