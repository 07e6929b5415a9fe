// Stand-in for a ZKTeco attendance machine on the network (TCP, the plain "PC connection" exchange
// that ZkTecoMachine speaks): a listener on 127.0.0.1 that answers connect, the Comm Key log-on,
// the free-sizes count, reading the user and punch buffers (whole or in chunks), writing a user back,
// refresh (unless told to stay silent, as some models do), free-data and exit. Its users and punches
// are held in memory and put in by the caller.
// Started by tests; not registered with the product.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lornelor.Application.Features.Attendance;

namespace Lornelor.Stubs;

public sealed class ZkTecoDeviceStandIn : IAsyncDisposable
{
    /// <summary>One user as the machine keeps it: its place (uid), badge number and name.</summary>
    public sealed record User(ushort Uid, string UserId, string Name);

    const int UserRecord = 72, PunchRecord = 40;
    /// <summary>Buffers larger than this are announced by size and then read in chunks.</summary>
    const int WholeAnswerLimit = 1024;
    const int PieceSize = 1024;

    readonly TcpListener _listener;
    readonly CancellationTokenSource _stop = new();
    readonly Task _accepting;
    readonly object _gate = new();
    readonly List<byte[]> _users = [];
    readonly List<MachinePunch> _punches = [];
    ushort _nextSession = 0x3A51;

    /// <summary>The Comm Key the machine is set to; 0 lets anyone connect.</summary>
    public int CommKey { get; }

    /// <summary>False for a model that never answers the refresh request.</summary>
    public bool AnswersRefresh { get; init; } = true;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Starts listening on 127.0.0.1 at <paramref name="port"/> (0 picks a free one).</summary>
    public ZkTecoDeviceStandIn(int port = 0, int commKey = 0)
    {
        CommKey = commKey;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _accepting = AcceptAsync(_stop.Token);
    }

    public void AddUser(User user)
    {
        var record = new byte[UserRecord];
        // uid, privilege, password[8], name[24], card, group[7], then the badge number[24] at 48.
        BinaryPrimitives.WriteUInt16LittleEndian(record, user.Uid);
        Encoding.UTF8.GetBytes(user.Name.Length > 23 ? user.Name[..23] : user.Name).CopyTo(record, 11);
        Encoding.UTF8.GetBytes(user.UserId.Length > 23 ? user.UserId[..23] : user.UserId).CopyTo(record, 48);
        lock (_gate) _users.Add(record);
    }

    public void AddPunch(string userId, DateTime time)
    {
        lock (_gate) _punches.Add(new MachinePunch(userId, time));
    }

    /// <summary>The users as the machine holds them now (after any write from the PC).</summary>
    public IReadOnlyList<User> Users()
    {
        lock (_gate)
            return _users.Select(r => new User(BinaryPrimitives.ReadUInt16LittleEndian(r), Text(r.AsSpan(48, 24)), Text(r.AsSpan(11, 24)))).ToList();
    }

    static string Text(ReadOnlySpan<byte> field)
    {
        var nul = field.IndexOf((byte)0);
        return Encoding.UTF8.GetString(nul < 0 ? field : field[..nul]).Trim();
    }

    async Task AcceptAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(ct); }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            _ = Task.Run(() => ServeAsync(client, ct), ct);
        }
    }

    /// <summary>One PC connection, from connect to exit.</summary>
    async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            var stream = client.GetStream();
            ushort session = 0;
            var loggedOn = false;
            byte[]? prepared = null;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    var top = new byte[8];
                    await stream.ReadExactlyAsync(top, ct);
                    if (!top.AsSpan(0, 4).SequenceEqual(ZkProtocol.Magic)) return;
                    var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(top.AsSpan(4));
                    if (length < 8 || length > 1 << 20) return;
                    var packet = new byte[length];
                    await stream.ReadExactlyAsync(packet, ct);
                    var command = BinaryPrimitives.ReadUInt16LittleEndian(packet);
                    var reply = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(6));
                    var data = packet.AsSpan(8).ToArray();

                    async Task Send(ushort answer, byte[] body) =>
                        await stream.WriteAsync(Frame(answer, session, reply, body), ct);

                    if (command == ZkProtocol.Connect)
                    {
                        session = _nextSession++;
                        loggedOn = CommKey == 0;
                        await Send(loggedOn ? ZkProtocol.AckOk : ZkProtocol.AckUnauth, []);
                        continue;
                    }
                    if (command == ZkProtocol.Auth)
                    {
                        // The key is made from the Comm Key and this session, with the ticks the PC chose in byte 2.
                        loggedOn = data.Length == 4 && data.AsSpan().SequenceEqual(ZkProtocol.CommKey(CommKey, session, data[2]));
                        await Send(loggedOn ? ZkProtocol.AckOk : ZkProtocol.AckUnauth, []);
                        continue;
                    }
                    if (command == ZkProtocol.Exit)
                    {
                        await Send(ZkProtocol.AckOk, []);
                        return;
                    }
                    if (!loggedOn)
                    {
                        await Send(ZkProtocol.AckUnauth, []);
                        continue;
                    }

                    switch (command)
                    {
                        case ZkProtocol.GetFreeSizes:
                            await Send(ZkProtocol.AckOk, Sizes());
                            break;

                        case ZkProtocol.DataWrrq:
                        {
                            var buffer = data.Length >= 3 ? BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(1)) : (ushort)0;
                            var content = buffer switch
                            {
                                ZkProtocol.UserTempRrq => UserBuffer(),
                                ZkProtocol.AttLogRrq => PunchBuffer(),
                                _ => null,
                            };
                            if (content is null)
                            {
                                await Send(ZkProtocol.AckUnauth, []);
                                break;
                            }
                            if (content.Length <= WholeAnswerLimit)
                            {
                                await Send(ZkProtocol.Data, content);
                                break;
                            }
                            // Too big for one answer: say the size, and hand it out by range.
                            prepared = content;
                            var size = new byte[9];
                            BinaryPrimitives.WriteUInt32LittleEndian(size.AsSpan(1), (uint)content.Length);
                            await Send(ZkProtocol.AckOk, size);
                            break;
                        }

                        case ZkProtocol.DataReady when prepared is not null && data.Length >= 8:
                        {
                            var start = BinaryPrimitives.ReadInt32LittleEndian(data);
                            var count = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
                            if (start < 0 || count < 0 || start + count > prepared.Length)
                            {
                                await Send(ZkProtocol.AckUnauth, []);
                                break;
                            }
                            var announce = new byte[4];
                            BinaryPrimitives.WriteUInt32LittleEndian(announce, (uint)count);
                            await Send(ZkProtocol.PrepareData, announce);
                            for (int off = 0; off < count; off += PieceSize)
                                await Send(ZkProtocol.Data, prepared.AsSpan(start + off, Math.Min(PieceSize, count - off)).ToArray());
                            await Send(ZkProtocol.AckOk, []);
                            break;
                        }

                        case ZkProtocol.FreeData:
                            prepared = null;
                            await Send(ZkProtocol.AckOk, []);
                            break;

                        case ZkProtocol.UserWrq:
                            await Send(WriteUser(data) ? ZkProtocol.AckOk : ZkProtocol.AckUnauth, []);
                            break;

                        case ZkProtocol.RefreshData:
                            if (AnswersRefresh) await Send(ZkProtocol.AckOk, []);
                            break;

                        default:
                            await Send(ZkProtocol.AckUnauth, []);
                            break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or EndOfStreamException or ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>The free-sizes answer: twenty 32-bit counts, users in the fifth and punches in the ninth.</summary>
    byte[] Sizes()
    {
        var sizes = new byte[80];
        lock (_gate)
        {
            BinaryPrimitives.WriteInt32LittleEndian(sizes.AsSpan(16), _users.Count);
            BinaryPrimitives.WriteInt32LittleEndian(sizes.AsSpan(32), _punches.Count);
        }
        return sizes;
    }

    byte[] UserBuffer()
    {
        lock (_gate)
            return WithLength(_users.SelectMany(r => r).ToArray());
    }

    byte[] PunchBuffer()
    {
        lock (_gate)
        {
            var body = new byte[_punches.Count * PunchRecord];
            for (int i = 0; i < _punches.Count; i++)
            {
                var row = body.AsSpan(i * PunchRecord, PunchRecord);
                var punch = _punches[i];
                var user = _users.FirstOrDefault(u => Text(u.AsSpan(48, 24)) == punch.UserId);
                // uid, badge number[24] at 2, status, time at 27, punch kind, reserved.
                BinaryPrimitives.WriteUInt16LittleEndian(row, user is null ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(user));
                Encoding.UTF8.GetBytes(punch.UserId.Length > 23 ? punch.UserId[..23] : punch.UserId).CopyTo(row[2..]);
                row[26] = 1;
                BinaryPrimitives.WriteUInt32LittleEndian(row[27..], ZkProtocol.EncodeTime(punch.Time));
            }
            return WithLength(body);
        }
    }

    /// <summary>A user sent back by the PC replaces the one with the same uid.</summary>
    bool WriteUser(byte[] record)
    {
        if (record.Length != UserRecord) return false;
        var uid = BinaryPrimitives.ReadUInt16LittleEndian(record);
        lock (_gate)
        {
            var at = _users.FindIndex(u => BinaryPrimitives.ReadUInt16LittleEndian(u) == uid);
            if (at < 0) _users.Add(record);
            else _users[at] = record;
        }
        return true;
    }

    static byte[] WithLength(byte[] body)
    {
        var all = new byte[4 + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(all, (uint)body.Length);
        body.CopyTo(all, 4);
        return all;
    }

    /// <summary>A reply frame: the request's reply number echoed, under the TCP magic and length.</summary>
    static byte[] Frame(ushort command, ushort session, ushort reply, ReadOnlySpan<byte> data)
    {
        var packet = new byte[8 + data.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(packet, command);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(4), session);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(6), reply);
        data.CopyTo(packet.AsSpan(8));
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), ZkProtocol.Checksum(packet));
        var framed = new byte[8 + packet.Length];
        ZkProtocol.Magic.CopyTo(framed, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(framed.AsSpan(4), (uint)packet.Length);
        packet.CopyTo(framed, 8);
        return framed;
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        try { await _accepting; } catch (OperationCanceledException) { }
        _stop.Dispose();
    }
}
