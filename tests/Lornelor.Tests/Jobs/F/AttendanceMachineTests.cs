/*
 * Drives the attendance machine client against a local device object listening on a port: a
 * connection test with a comm key, reading users and punches, saving them into attendance, and
 * writing names back. The reading from ReadAsync goes straight into SaveAttendancePunchesCommand,
 * so the device's user ids must match the ids mapped to employees. The second test shows a rename
 * still counts its write when the device never answers the refresh that follows.
 */
using Lornelor.Application.Features.Attendance;
using Lornelor.Stubs;
using Xunit;
using static Lornelor.Tests.Jobs.F.Staff;

namespace Lornelor.Tests.Jobs.F;

public sealed class AttendanceMachineTests
{
    [Fact]
    public async Task Machine_tested_read_renamed_and_its_punches_saved()
    {
        await using var device = new ZkTecoDeviceStandIn(commKey: 42);
        device.AddUser(new(1, "8", "ALI"));
        device.AddUser(new(2, "99", "Kamran"));
        // Enough punches that the buffer comes over in pieces.
        for (var day = 3; day <= 22; day++)
        {
            device.AddPunch("8", new DateTime(2025, 3, day, 9, 0, 0));
            device.AddPunch("8", new DateTime(2025, 3, day, 18, 0, 0));
        }
        device.AddPunch("99", new DateTime(2025, 3, 3, 8, 55, 0));
        var machine = new ZkTecoMachine { Timeout = TimeSpan.FromSeconds(5) };

        // The key is passed as a string, and a wrong key (41 against the device's 42) makes the
        // test call throw.
        await Assert.ThrowsAnyAsync<Exception>(() => machine.TestAsync("127.0.0.1", device.Port, "41", default));
        // With the right key the test returns MachineInfo(2, 41), the same counts as the users and
        // punches added.
        Assert.Equal(new MachineInfo(2, 41), await machine.TestAsync("127.0.0.1", device.Port, "42", default));

        var reading = await machine.ReadAsync("127.0.0.1", device.Port, "42", default);
        Assert.Equal(["8", "99"], reading.Users.Select(u => u.UserId));
        Assert.Equal("Kamran", reading.Users[1].Name);
        Assert.Equal(41, reading.Punches.Count);
        Assert.Equal(new DateTime(2025, 3, 22, 18, 0, 0), reading.Punches.Where(p => p.UserId == "8").Max(p => p.Time));

        // The reading is saved the way punches arrive from the screen.
        await using var host = new TestHost();
        var staff = await OpenAsync(host);
        // Only device user "8" is mapped to an employee, so "99" stays unmatched on the sheet.
        Ok(await host.SendAsync(new SetAttendanceIdsCommand([new EmployeeAttendanceId(staff.Ali, "8")])));
        var saved = Ok(await host.SendAsync(new SaveAttendancePunchesCommand(reading.Punches, "ZKTeco 127.0.0.1", reading.Users)));
        // All 41 punches are added, and From is the earliest punch date, 3 March.
        Assert.Equal((41, new DateTime(2025, 3, 3)), (saved.Added, saved.From!.Value.Date));
        var sheet = Ok(await host.SendAsync(new GetAttendanceQuery(new DateTime(2025, 3, 1))));
        Assert.Equal(18, sheet.Rows.Single(r => r.EmployeeId == staff.Ali).Summary.PresentDays);   // 20 days less two Sundays
        Assert.Equal("Kamran", Assert.Single(sheet.Unmatched).Name);

        // Names written back to the machine: only the user named changes.
        Assert.Equal(1, await machine.RenameAsync("127.0.0.1", device.Port, "42", new Dictionary<string, string> { ["08"] = "Ali Khan", ["5"] = " " }, default));
        Assert.Equal(["Ali Khan", "Kamran"], device.Users().Select(u => u.Name));
    }

    [Fact]
    public async Task Rename_on_a_machine_that_never_answers_the_refresh_still_counts_its_write()
    {
        await using var device = new ZkTecoDeviceStandIn { AnswersRefresh = false };
        device.AddUser(new(1, "8", "ALI"));
        var machine = new ZkTecoMachine { Timeout = TimeSpan.FromSeconds(1) };

        // The short timeout keeps the wait for the missing refresh answer brief.
        Assert.Equal(1, await machine.RenameAsync("127.0.0.1", device.Port, "0", new Dictionary<string, string> { ["8"] = "Ali Khan" }, default));
        Assert.Equal("Ali Khan", Assert.Single(device.Users()).Name);
    }
}
