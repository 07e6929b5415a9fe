using System.IO;
using System.Net.Sockets;

namespace Lornelor.Application.Features.Attendance;

/// <summary>
/// The live attendance-machine client — a managed ZKTeco protocol client.
///
/// It connects, reads the user and punch counts, reads the users and punches, can
/// rename users on the machine, and disconnects. Every operation runs in its own
/// session, so a failed or interrupted run costs only a reconnect.
/// </summary>
public sealed class ZkTecoMachine : IAttendanceMachine
{
    /// <summary>How long to wait for each reply before calling the machine unreachable.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(15);

    public Task<MachineInfo> TestAsync(string address, int port, string password, CancellationToken ct) =>
        RunAsync(address, port, password, ct, async s =>
        {
            var (users, punches) = await s.SizesAsync().ConfigureAwait(false);
            return new MachineInfo(users, punches);
        });

    public async Task<MachineReading> ReadAsync(string address, int port, string password, CancellationToken ct)
    {
        // The user list is read as its own session first; the punches follow in a
        // second session.
        var people = await RunAsync(address, port, password, ct, async s =>
        {
            // When the machine reports no users, the read is skipped and an empty list is
            // returned.
            int n = (await s.SizesAsync().ConfigureAwait(false)).Users;
            return n > 0 ? await s.UsersAsync(n).ConfigureAwait(false) : [];
        }).ConfigureAwait(false);

        var punches = await RunAsync(address, port, password, ct, async s =>
        {
            int n = (await s.SizesAsync().ConfigureAwait(false)).Punches;
            // The people read in the first session are passed in with the punches.
            return n > 0 ? await s.PunchesAsync(n, people).ConfigureAwait(false) : [];
        }).ConfigureAwait(false);

        return new MachineReading(people, punches);
    }

    public Task<int> RenameAsync(
        string address, int port, string password, IReadOnlyDictionary<string, string> names, CancellationToken ct) =>
        RunAsync(address, port, password, ct, async s =>
        {
            // Desired name per canonical card id (blank names mean "leave alone").
            var wanted = names
                .Where(n => !string.IsNullOrWhiteSpace(n.Value))
                .GroupBy(n => AttendanceCalculator.Key(n.Key))
                .ToDictionary(g => g.Key, g => g.First().Value.Trim());
            // When every supplied name was blank or whitespace, no sizes are read and nothing is
            // written. When several keys map to the same canonical card id, the first name is
            // kept.
            if (wanted.Count == 0)
            {
                return 0;
            }

            int userCount = (await s.SizesAsync().ConfigureAwait(false)).Users;
            if (userCount == 0)
            {
                return 0;
            }

            int changed = 0;
            var raw = await s.RawUsersAsync(userCount).ConfigureAwait(false);
            foreach (var (cardId, payload) in raw)
            {
                // Card ids are compared in canonical form, so different spellings of the same id
                // still match.
                if (!wanted.TryGetValue(AttendanceCalculator.Key(cardId), out var newName))
                {
                    continue;
                }

                var rebuilt = ZkProtocol.WithName(payload, newName);
                if (rebuilt.AsSpan().SequenceEqual(payload)) // already right — saves a write
                {
                    continue;
                }

                // Each user is written on its own. The count returned is the number of writes.
                await s.WriteUserAsync(rebuilt).ConfigureAwait(false);
                changed++;
            }

            // When nothing was written, the refresh is skipped.
            if (changed > 0)
            {
                // After every user write.
                await s.RefreshAsync().ConfigureAwait(false);
            }

            return changed;
        });

    /// <summary>
    /// One session from connect to release, whatever happens in between.
    ///
    /// Failures come out in operator language — "switched off or on the wrong network",
    /// "not an address" — so the screen says what went wrong, not a stack.
    /// </summary>
    private async Task<T> RunAsync<T>(
        string address, int port, string password, CancellationToken ct, Func<ZkSession, Task<T>> work)
    {
        try
        {
            // await using disposes the session on every path, including when work throws.
            await using var session = await ZkSession.OpenAsync(
                address, port, password, Timeout, ct).ConfigureAwait(false);
            var result = await work(session).ConfigureAwait(false);
            // CloseAsync runs only on success. Disposal still follows afterwards.
            await session.CloseAsync().ConfigureAwait(false);
            return result;
        }
        catch (AttendanceMachineException)
        {
            // Caught first so the generic catches below don't rewrap a message that is already
            // operator-worded.
            throw;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A per-read timeout, as opposed to the operator cancelling the sync.
            throw new AttendanceMachineException(
                $"The machine at {address} didn't answer in time. Check it is switched on, on the same network, " +
                $"and that its IP address and port ({port}) are right.", null);
        }
        catch (Exception ex) when (ex is SocketException or IOException or ObjectDisposedException)
        {
            // All three exception types give the same connection message. The original exception
            // is kept as the inner exception.
            throw new AttendanceMachineException(
                $"Couldn't connect to the machine at {address}:{port}. Check it is switched on and on the same network, " +
                "and that the IP address and port match the machine (Menu › Comm. › Ethernet).",
                ex);
        }
        catch (ArgumentException ex)
        {
            // A malformed address ("abc.def.1", a hostname with spaces) — operator language,
            // not a stack.
            throw new AttendanceMachineException(
                $"\"{address}\" isn't an address LORNELOR can connect to: {ex.Message}", ex);
        }
    }
}
