using Lornelor.Application.Features.Attendance;
using Lornelor.Stubs;
using Xunit;

namespace Lornelor.Tests.Stubs;

public class ZkTecoDeviceStandInTests
{
    [Fact]
    public async Task Machine_reads_users_and_punches_from_the_device_behind_its_comm_key()
    {
        // The comm key 1234 must match the "1234" string passed below; the last assertion shows
        // that a wrong key, "99", makes TestAsync throw.
        await using var device = new ZkTecoDeviceStandIn(commKey: 1234);
        device.AddUser(new(1, "101", "Ali"));
        device.AddUser(new(2, "102", "Sara Khan"));
        device.AddPunch("101", new DateTime(2025, 3, 5, 9, 1, 0));
        device.AddPunch("102", new DateTime(2025, 3, 5, 9, 7, 30));
        device.AddPunch("101", new DateTime(2025, 3, 5, 17, 2, 0));
        var machine = new ZkTecoMachine { Timeout = TimeSpan.FromSeconds(5) };

        var info = await machine.TestAsync("127.0.0.1", device.Port, "1234", default);
        var reading = await machine.ReadAsync("127.0.0.1", device.Port, "1234", default);

        // MachineInfo(2, 3) matches the two users and three punches added above.
        Assert.Equal(new MachineInfo(2, 3), info);
        Assert.Equal(["Ali", "Sara Khan"], reading.Users.Select(u => u.Name));
        // Index 1 is the second punch added, so punches come back in the order they were stored.
        Assert.Equal(new MachinePunch("102", new DateTime(2025, 3, 5, 9, 7, 30)), reading.Punches[1]);
        Assert.Equal(3, reading.Punches.Count);
        await Assert.ThrowsAsync<AttendanceMachineException>(() => machine.TestAsync("127.0.0.1", device.Port, "99", default));
    }

    [Fact]
    public async Task Machine_renames_a_user_on_the_device()
    {
        await using var device = new ZkTecoDeviceStandIn();
        device.AddUser(new(1, "101", "Ali"));
        device.AddUser(new(2, "102", "Sara Khan"));
        var machine = new ZkTecoMachine { Timeout = TimeSpan.FromSeconds(5) };

        var changed = await machine.RenameAsync("127.0.0.1", device.Port, "0",
            new Dictionary<string, string> { ["0102"] = "Sara K." }, default);

        Assert.Equal(1, changed);
        Assert.Equal(["Ali", "Sara K."], device.Users().Select(u => u.Name));
    }
}
