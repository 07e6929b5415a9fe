/*
 * Sets up the attendance machine and the people on it. This covers options with a port check, a
 * machine number per employee, per-employee rules, adding numbers only the machine knows as
 * employees, and ignoring or un-ignoring numbers. Machine numbers are compared without leading
 * zeros throughout, so "08" clashes with "8" and "077" matches "77". Everything is then read back
 * from the options and the employee table, and the last step clears the ignore and the rule again.
 */
using Lornelor.Application.Features.Attendance;
using Lornelor.Application.Features.Payroll;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.F.Staff;

namespace Lornelor.Tests.Jobs.F;

public sealed class AttendanceSetupTests
{
    [Fact]
    public async Task Machine_setup_ids_rules_and_machine_people()
    {
        await using var host = new TestHost();
        var staff = await OpenAsync(host);

        var options = Ok(await host.SendAsync(new GetAttendanceOptionsQuery()));
        Assert.Equal(4370, options.MachinePort);
        // A port of 0 is refused.
        Assert.Contains("port", (await host.SendAsync(new SaveAttendanceOptionsCommand(options with { MachinePort = 0 }))).Error);
        Ok(await host.SendAsync(new SaveAttendanceOptionsCommand(options with { MachineAddress = "192.168.1.201", MachineKey = "0042", PayOvertime = true })));

        // Machine numbers: Ali is 8 on the reader; giving Sara "08" too is refused.
        Ok(await host.SendAsync(new SetAttendanceIdsCommand([new EmployeeAttendanceId(staff.Ali, "8")])));
        // "08" and "8" are the same machine number, and it is already taken.
        Assert.False((await host.SendAsync(new SetAttendanceIdsCommand([new EmployeeAttendanceId(staff.Sara, "08")]))).IsSuccess);

        // Sara is not on the machine; a grace of five hours is refused, and so is every day off (Sunday given twice).
        Assert.Contains("0 to 240", (await host.SendAsync(new SetEmployeeAttendanceRuleCommand(staff.Sara, new EmployeeAttendanceRule { GraceMinutes = 300 }))).Error);
        // Seven days plus a repeated Sunday still covers every day of the week, so the rule is
        // refused.
        Assert.Contains("Every day", (await host.SendAsync(new SetEmployeeAttendanceRuleCommand(staff.Sara, new EmployeeAttendanceRule { WeeklyOff = [.. Enum.GetValues<DayOfWeek>(), DayOfWeek.Sunday] }))).Error);
        Ok(await host.SendAsync(new SetEmployeeAttendanceRuleCommand(staff.Sara, new EmployeeAttendanceRule { Exempt = true })));

        // People only the machine knows: two added as employees, a test card ignored.
        Assert.Contains("ticked twice", (await host.SendAsync(new AddMachinePeopleAsEmployeesCommand([new("31", "Bilal"), new("031", "Bilal again")]))).Error);
        Assert.Contains("already belongs", (await host.SendAsync(new AddMachinePeopleAsEmployeesCommand([new("08", "Someone")]))).Error);
        // Salary and job are optional, and the second person is added with only a name.
        Assert.Equal(2, Ok(await host.SendAsync(new AddMachinePeopleAsEmployeesCommand([new("31", "Bilal Ahmed", 40_000m, "Driver"), new("32", "Nadia")]))));
        Ok(await host.SendAsync(new IgnoreMachinePeopleCommand(["77"])));

        options = Ok(await host.SendAsync(new GetAttendanceOptionsQuery()));
        // The key saved earlier comes back as MachinePasswordText.
        Assert.Equal(("192.168.1.201", "0042", true), (options.MachineAddress, options.MachinePasswordText, options.PayOvertime));
        Assert.True(options.IsIgnored("077"));
        Assert.True(options.RuleFor(staff.Sara)!.Exempt);
        var added = await staff.Read(db => db.Employees.Where(e => e.AttendanceId == "31" || e.AttendanceId == "32")
            .OrderBy(e => e.AttendanceId).Select(e => new { e.Name, e.BasicSalary }).ToListAsync());
        Assert.Equal(["Bilal Ahmed", "Nadia"], added.Select(e => e.Name));
        Assert.Equal(40_000m, added[0].BasicSalary);
        // The number stays "8" as first set, since the refused "08" changed nothing.
        Assert.Equal("8", await staff.Read(db => db.Employees.Where(e => e.Id == staff.Ali).Select(e => e.AttendanceId).SingleAsync()));

        // Un-ignoring gives the number back; a rule of null puts Sara back on the company's rule.
        Ok(await host.SendAsync(new IgnoreMachinePeopleCommand(["77"], Ignore: false)));
        Ok(await host.SendAsync(new SetEmployeeAttendanceRuleCommand(staff.Sara, null)));
        options = Ok(await host.SendAsync(new GetAttendanceOptionsQuery()));
        Assert.False(options.IsIgnored("77"));
        // With the rule cleared, RuleFor returns null.
        Assert.Null(options.RuleFor(staff.Sara));
    }
}
