/*
 * Tests, reads and renames on a network attendance machine; each call is given the address, port
 * and password itself, with no separate connect step.
 */
namespace Lornelor.Application.Features.Attendance;

/// <summary>Talks to an attendance machine on the network.</summary>
public interface IAttendanceMachine
{
    Task<MachineInfo> TestAsync(string address, int port, string password, CancellationToken ct);
    Task<MachineReading> ReadAsync(string address, int port, string password, CancellationToken ct);
    Task<int> RenameAsync(string address, int port, string password,
        IReadOnlyDictionary<string, string> names, CancellationToken ct);
}
