using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Lornelor.Application.Features.Attendance;

/// <summary>
/// The ZKTeco "PC connection" protocol. A frame is an 8-byte header —
/// command, checksum, session, reply number, all little-endian — and the
/// data behind it. Over TCP the frame rides inside a 4-byte magic and a
/// length.
/// </summary>
public static class ZkProtocol
{
    // Commands LORNELOR speaks.
    public const ushort Connect = 1000, Exit = 1001, Auth = 1102, AckOk = 2000, AckUnauth = 2005, PrepareData = 1500, Data = 1501, FreeData = 1502, DataWrrq = 1503, DataReady = 1504,
        GetFreeSizes = 50, UserTempRrq = 9, AttLogRrq = 13, UserWrq = 8, RefreshData = 1013;
    public const int FctUser = 5;

    /// <summary>The most asked for in one chunk.</summary>
    public const int MaxChunk = 65472;

    public const ushort Max = 65535;
    public static readonly byte[] Magic = [0x50, 0x50, 0x82, 0x7D]; // 50 50 82 7D, over TCP

    /// <summary>
    /// Sums the frame as little-endian 16-bit words and folds each carry past 0xFFFF back in by
    /// subtracting 0xFFFF. An odd last byte counts as a low byte. For bytes 01 00 02 00 the sum is
    /// 3, ~3 is -4, and adding 0xFFFF gives 0xFFFB.
    /// </summary>
    public static ushort Checksum(ReadOnlySpan<byte> p)
    {
        long v = 0;
        int n = p.Length, i = 0;
        for (; i + 1 < n; i += 2)
        {
            v += p[i] | (p[i + 1] << 8);
            if (v > 0xFFFF) v -= 0xFFFF;
        }
        if (i < n) v += p[n - 1];
        while (v > 0xFFFF) v -= 0xFFFF;
        // ~ on a long gives a negative value, and the loop below adds 0xFFFF until it is back in
        // range.
        v = ~v;
        while (v < 0) v += 0xFFFF;
        return (ushort)v;
    }

    public static byte[] Frame(ushort command, ushort session, ushort reply, ReadOnlySpan<byte> data)
    {
        var pkt = new byte[8 + data.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(pkt.AsSpan(0), command);
        BinaryPrimitives.WriteUInt16LittleEndian(pkt.AsSpan(4), session);
        BinaryPrimitives.WriteUInt16LittleEndian(pkt.AsSpan(6), reply);
        data.CopyTo(pkt.AsSpan(8));
        // Computed while the checksum field is still zero and the reply field still holds the
        // previous number. Both fields are overwritten after.
        ushort cs = Checksum(pkt);
        // Wraps modulo 0xFFFF. From the session's starting 0xFFFE, (0xFFFE + 1) % 0xFFFF is 0, so
        // the first plain frame goes out numbered 0.
        ushort rn = (ushort)((reply + 1) % 0xFFFF);
        BinaryPrimitives.WriteUInt16LittleEndian(pkt.AsSpan(2), cs);
        BinaryPrimitives.WriteUInt16LittleEndian(pkt.AsSpan(6), rn);

        var framed = new byte[8 + pkt.Length];
        Magic.CopyTo(framed, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(framed.AsSpan(4), (uint)pkt.Length);
        pkt.CopyTo(framed, 8);
        return framed;
    }

    /// <summary>
    /// The comm key — the password the PC connection begins with, for a
    /// machine set to need one (Menu › Comm. › Connection; 0 in most).
    /// </summary>
    public static byte[] CommKey(int password, ushort session, byte ticks = 50)
    {
        uint key = 0;
        // Reverses the 32 bits of the password, so bit 0 ends in bit 31. A password of 1 gives
        // 0x80000000 before the session is added, and the uint addition wraps.
        for (int i = 0; i < 32; i++)
            key = (password & (1 << i)) != 0 ? (key << 1) | 1u : key << 1;
        key += session;

        var k = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(k, key);
        // XORed with fixed bytes, after which the two 16-bit halves are swapped.
        k[0] ^= 0x5A; k[1] ^= 0x4B; k[2] ^= 0x53; k[3] ^= 0x4F;
        var swap = new[] { k[2], k[3], k[0], k[1] };
        // Three bytes are XORed with ticks. The third byte is ticks itself, in place of swap[2].
        return [
            (byte)(swap[0] ^ ticks), (byte)(swap[1] ^ ticks), ticks, (byte)(swap[3] ^ ticks),
        ];
    }

    /// <summary>
    /// Mixed radix from the smallest unit up: seconds, minutes, hours, a 31-day month, a 12-month
    /// year, then years since 2000. A value of 0 is 2000-01-01 00:00:00.
    /// </summary>
    public static DateTime DecodeTime(uint t)
    {
        int second = (int)(t % 60); t /= 60;
        int minute = (int)(t % 60); t /= 60;
        int hour = (int)(t % 24); t /= 24;
        int day = (int)(t % 31) + 1; t /= 31;
        int month = (int)(t % 12) + 1; t /= 12;
        int year = (int)t + 2000;
        // Every month counts as 31 days in the encoding. A day past the month's end, such as 31
        // April, is clamped to the month's last day instead of throwing.
        return new DateTime(year, month, Math.Min(day, DateTime.DaysInMonth(year, month)), hour, minute, second);
    }

    /// <summary>
    /// The inverse of DecodeTime, with years taken modulo 100, so only 2000–2099 round-trip.
    /// 2024-03-05 10:20:30 gives 777118830. From late October 2066 the int arithmetic exceeds
    /// int.MaxValue, and the right bits come out only because the default unchecked context wraps
    /// and the uint cast keeps them.
    /// </summary>
    public static uint EncodeTime(DateTime d) =>
        (uint)((((((d.Year % 100) * 12 * 31) + ((d.Month - 1) * 31) + d.Day - 1) * 24 + d.Hour) * 60 + d.Minute) * 60 + d.Second);

    /// <summary>
    /// Reads up to the first NUL, or the whole span when there is none, and trims. An all-NUL field
    /// gives an empty string.
    /// </summary>
    private static string Text(ReadOnlySpan<byte> bytes)
    {
        int nul = bytes.IndexOf((byte)0);
        return Encoding.UTF8.GetString(nul < 0 ? bytes : bytes[..nul]).Trim();
    }

    /// <summary>The whole of a buffer the machine has fetched, as its users.</summary>
    public static List<MachineUser> ParseUsers(ReadOnlySpan<byte> data, int count) =>
        RawUsers(data, count)
            .Select(u => new MachineUser(u.UserId, Text(NameField(u.Record))))
            .ToList();

    /// <summary>
    /// Each user as the machine stores it, keyed the way <see cref="MachineUser.UserId"/>
    /// keys it — the account number, or the uid when there's none (the clock's
    /// 72-byte rows). The record comes back UNTOUCHED: LORNELOR writes it back with
    /// only the name changed, rather than guessing at a layout — the field that
    /// holds the name sits at a different offset per firmware.
    /// </summary>
    public static List<(string UserId, byte[] Record)> RawUsers(ReadOnlySpan<byte> data, int count)
    {
        var users = new List<(string, byte[])>();
        if (data.Length < 4) return users;
        // The first 4 bytes give the body length. It is capped at what actually arrived, and a
        // trailing part shorter than one record is ignored.
        int body = (int)BinaryPrimitives.ReadUInt32LittleEndian(data); data = data[4..];
        body = Math.Min(body, data.Length);
        // The count sets the record size when it divides the body; otherwise the body alone
        // decides. A 504-byte body divides by both 72 and 28, so a count of 18 gives 28-byte rows
        // while a count of 7 or 0 gives 72.
        int record = count > 0 && body % count == 0 ? body / count
            : body % 72 == 0 ? 72 : 28;
        if (record != 28 && record != 72) record = body % 72 == 0 ? 72 : 28;

        for (int off = 0; off + record <= body; off += record)
        {
            var u = data.Slice(off, record);
            if (record == 28)
            {
                // In 28-byte rows the id is the 32-bit number at offset 24.
                users.Add((BinaryPrimitives.ReadUInt32LittleEndian(u[24..]).ToString(), u.ToArray()));
            }
            else
            {
                var name = Text(u.Slice(48, 24));
                // In 72-byte rows the id is the 24-byte text at offset 48, or the 16-bit uid at
                // offset 0 when that text is empty.
                users.Add((name.Length > 0 ? name : BinaryPrimitives.ReadUInt16LittleEndian(u).ToString(), u.ToArray()));
            }
        }
        return users;
    }

    /// <summary>The name field inside one stored record, wherever this firmware's
    /// layout puts it.</summary>
    private static Span<byte> NameField(byte[] record) =>
        // The 72-byte shape keeps a 24-byte name at offset 11; the 28-byte
        // shape an 8-byte one at offset 8.
        record.Length != 72 ? record.AsSpan(8, 8) : record.AsSpan(11, 24);

    /// <summary>
    /// A copy of the record with only the name field changed — every other
    /// byte stays where the machine put it.
    /// </summary>
    public static byte[] WithName(byte[] record, string name)
    {
        // Works on a clone, so the caller's record stays as it was read.
        var copy = (byte[])record.Clone();
        var field = NameField(copy);
        field.Clear();

        var text = name.Trim();
        var encoded = Encoding.UTF8.GetBytes(text);
        // Drops characters from the end until the UTF-8 bytes leave at least one NUL in the
        // cleared field. An 8-byte field takes 7 bytes, so "Alexandra" becomes "Alexand". An empty
        // or all-space name leaves the field all zeros.
        while (encoded.Length > field.Length - 1 /* keep the final NUL */ && text.Length > 0)
        {
            text = text[..^1];
            encoded = Encoding.UTF8.GetBytes(text);
        }
        encoded.CopyTo(field);
        return copy;
    }

    /// <summary>The whole of a buffer the machine has prepared, as its punches.</summary>
    public static List<MachinePunch> ParsePunches(ReadOnlySpan<byte> data, int count, IReadOnlyDictionary<int, string>? byPlace = null)
    {
        var punches = new List<MachinePunch>();
        if (data.Length < 4) return punches;
        int body = (int)BinaryPrimitives.ReadUInt32LittleEndian(data); data = data[4..];
        body = Math.Min(body, data.Length);
        // As with users, the count picks the size when it divides the body. An 80-byte body means
        // 40-byte rows for 2 punches, 16-byte rows for 5, 8-byte rows for 10, and 40-byte rows
        // when there is no count.
        int record = count > 0 && body % count == 0 ? body / count : 0;
        if (record != 8 && record != 16 && record != 40)
            record = body % 40 == 0 ? 40 : body % 16 == 0 ? 16 : 8;

        for (int off = 0; off + record <= body; off += record)
        {
            var r = data.Slice(off, record);
            switch (record)
            {
                case 8:
                {
                    // An 8-byte row holds a 16-bit position at offset 0 and the time at offset 3.
                    // The position becomes a user id through byPlace when it is found there;
                    // otherwise the number itself is used.
                    int uid = BinaryPrimitives.ReadUInt16LittleEndian(r);
                    var user = byPlace != null && byPlace.TryGetValue(uid, out string? n) ? n : uid.ToString();
                    punches.Add(new MachinePunch(user, DecodeTime(BinaryPrimitives.ReadUInt32LittleEndian(r[3..]))));
                    break;
                }
                case 16:
                    // A 16-byte row holds a 32-bit id at offset 0 and the time at offset 4.
                    punches.Add(new MachinePunch(
                        BinaryPrimitives.ReadUInt32LittleEndian(r).ToString(),
                        DecodeTime(BinaryPrimitives.ReadUInt32LittleEndian(r[4..]))));
                    break;
                default:
                {
                    // A 40-byte row uses the 24-byte text at offset 2 as the id, or the 16-bit
                    // number at offset 0 when that text is empty. The time is at offset 27.
                    var user = Text(r.Slice(2, 24));
                    if (user.Length == 0) user = BinaryPrimitives.ReadUInt16LittleEndian(r).ToString();
                    punches.Add(new MachinePunch(user, DecodeTime(BinaryPrimitives.ReadUInt32LittleEndian(r[27..]))));
                    break;
                }
            }
        }
        return punches;
    }
}

/// <summary>
/// One conversation with a clock — connect, log on, ask, read, hang up —
/// over the secure encryption when the machine offers one and the plain
/// exchange for the kinds that don't.
/// </summary>
internal sealed class ZkSession : IAsyncDisposable
{
    private const ushort SecureCommand = 6001, NotAllowedAlt = 2032, AckData = 2002, SetOption = 10063, AgreeShared = 10064, AckSetOption = 10065,
        ExtendedAuthCommand = 1106, SetSoftwareName = 12;

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly TimeSpan _timeout;
    private readonly CancellationToken _ct;
    private ushort _session;
    /// <summary>
    /// Starts one below the wrap so that Frame numbers the first plain request 0. In plain mode it
    /// then follows the number each reply carries.
    /// </summary>
    private ushort _reply = 0xFFFE;
    private bool _open;
    private bool _secure;
    private byte[]? _key;
    private ushort _counter;

    private ZkSession(TcpClient client, TimeSpan timeout, CancellationToken ct)
    { _client = client; _stream = client.GetStream(); _timeout = timeout; _ct = ct; }

    /// <summary>True when the exchange runs over the machine's secure channel
    /// rather than the plain one.</summary>
    public bool IsSecure => _secure;

    public static async Task<ZkSession> OpenAsync(string address, int port, string password, TimeSpan timeout, CancellationToken ct)
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            using var link = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // This timeout bounds only the connect; every later read and write gets its own timer.
            link.CancelAfter(timeout);
            await client.ConnectAsync(address, port, link.Token);

            var s = new ZkSession(client, timeout, ct);
            var (command, _, session) = await s.SendAsync(ZkProtocol.Connect, []);
            // Every later frame carries the session the machine assigns here, and CommKey mixes it
            // in.
            s._session = session;

            if (command == SecureCommand)
            {
                await s.SecureAsync(password);
            }
            else if (command == ZkProtocol.AckUnauth)
            {
                // Unlike the secure path, this path refuses a password that isn't a number instead
                // of sending 0.
                if (!int.TryParse(password.Trim(), out int key))
                    throw new AttendanceMachineException("This machine's password (Comm Key) is a number. Enter the number set on the machine (Menu › Comm. › Connection).");
                (command, _, _) = await s.SendAsync(ZkProtocol.Auth, ZkProtocol.CommKey(key, session));
                if (command != ZkProtocol.AckOk)
                    throw new AttendanceMachineException("The machine refused the password. Enter the Comm Key set on the machine (Menu › Comm. › Connection; 0 when none).");
            }
            else if (command == ZkProtocol.AckOk)
            {
                // Greeted with an acknowledgement: the machine accepts connections
                // without a password (a Comm Key of 0). Nothing to send.
            }
            else if (command == NotAllowedAlt)
            {
                throw new AttendanceMachineException("The machine is locked against being read over the network. On the machine, check Menu › Comm. › Connection (Comm Key), and that reading by PC software is allowed.");
            }
            else
            {
                throw new AttendanceMachineException($"The machine didn't accept the connection (it answered {command}). Is this a ZKTeco-type machine on TCP?");
            }

            s._open = true;
            return s;
        }
        catch
        {
            // Any failure once the client exists, whether in connecting or logging on, releases
            // the socket before rethrowing, so a half-made session is never returned.
            client.Dispose();
            throw;
        }
    }

    /// <summary>The secure channel — see <see cref="ZkSecureCrypto"/>: the public
    /// key exchange, the shared key, then the password and LORNELOR's own
    /// software name — all under that key.</summary>
    private async Task SecureAsync(string password)
    {
        // Set before the first exchange so that WriteAsync builds secure packets. While _key is
        // still null they go out unencrypted.
        _secure = true;
        // Secure packets are numbered by this counter from 1, not by the reply number.
        _counter = 1;
        using var mine = RSA.Create(2048);

        var (command, data, _) = await SendAsync(SetOption, ZkSecureCrypto.DmcPayload(3, System.Text.Encoding.ASCII.GetBytes(ZkSecureCrypto.PublicPem(mine))));
        if (command != ZkProtocol.AckOk)
            throw new AttendanceMachineException($"The machine didn't take part in the secure connection (step 1 answered {command}).");
        RSA machines;
        try { machines = ZkSecureCrypto.ImportPublicPem(System.Text.Encoding.ASCII.GetString(ZkSecureCrypto.ParseDmcPayload(data).Body)); }
        catch (Exception ex) when (ex is FormatException or InvalidDataException or CryptographicException)
        { throw new AttendanceMachineException("The machine's secure-connection key couldn't be read. Its firmware may be a kind LORNELOR doesn't know yet.", ex); }

        using (machines)
        {
            // A nonzero secret below int.MaxValue. It goes to the machine under its public key,
            // and the session key is built from it and from the machine's secret.
            uint clientSecret = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue);
            var proposal = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(proposal, clientSecret);

            (command, data, _) = await SendAsync(AgreeShared, ZkSecureCrypto.RsaDmcPayload(2, proposal, machines));
            if (command != ZkProtocol.AckOk)
                throw new AttendanceMachineException($"The machine didn't agree a secure session (step 2 answered {command}).");
            byte[] machinesSecret;
            try { machinesSecret = ZkSecureCrypto.ParseRsaDmcPayload(data, mine).Body; }
            catch (Exception ex) when (ex is FormatException or InvalidDataException or CryptographicException)
            { throw new AttendanceMachineException("The machine's session key couldn't be read.", ex); }
            // Guards the 4-byte read below.
            if (machinesSecret.Length < 4)
                throw new AttendanceMachineException("The machine's session key is too short.");

            byte[] key = ZkSecureCrypto.SessionKey(clientSecret, BinaryPrimitives.ReadUInt32LittleEndian(machinesSecret));

            (command, _, _) = await SendAsync(AckSetOption, new byte[4]);
            if (command != ZkProtocol.AckOk)
                throw new AttendanceMachineException($"The machine didn't confirm the secure session (step 3 answered {command}).");

            // Set only after step 3 is answered, so the whole key exchange travels as plain secure
            // frames. Until then ReceiveAsync rejects any encrypted reply.
            _key = key;
        }

        await Task.Delay(50, _ct);
        // A password that isn't a number is sent here as comm key 0. It still goes in full to the
        // extended log-on below.
        int comm = int.TryParse(password.Trim(), out int value) ? value : 0;
        var byte15 = (byte)(Environment.TickCount64 & 0xFF);
        (command, _, _) = await SendAsync(ZkProtocol.Auth, ZkProtocol.CommKey(comm, _session, byte15));
        if (command == NotAllowedAlt)
            throw new AttendanceMachineException("The machine refused the password and locked the connection. Enter the Comm Key set on the machine (Menu › Comm. › Connection; 0 when none), wait a minute, and try again.");
        // The first answer is kept for the error message in case the extended log-on also fails.
        ushort first = command;
        if (first != ZkProtocol.AckOk)
        {
            (command, _, _) = await SendAsync(ExtendedAuthCommand, ZkSecureCrypto.ExtendedAuth(password));
            if (command != ZkProtocol.AckOk)
                throw new AttendanceMachineException(
                    $"The machine refused the password. Enter the Comm Key set on the machine (Menu › Comm. › Connection; 0 when none)." +
                    $" (It answered {first} and {command}.)");
        }

        (command, _, _) = await SendAsync(SetSoftwareName, System.Text.Encoding.ASCII.GetBytes("SDKBuild=1\0"));
        if (command != ZkProtocol.AckOk)
            throw new AttendanceMachineException($"The machine didn't accept LORNELOR as reading software (it answered {command}).");
    }

    /// <summary>One request, one reply, the machine's own numbering kept.</summary>
    private async Task<(ushort Command, byte[] Data, ushort Reply)> SendAsync(ushort command, byte[] data)
    {
        await WriteAsync(command, data);
        return await ReceiveAsync();
    }

    private async Task WriteAsync(ushort command, byte[] data)
    {
        byte[] raw;
        if (_secure)
        {
            // Post-increment, so the counter wraps from 65535 to 0 as a ushort.
            ushort counter = _counter++;
            var packet = ZkSecureCrypto.Packet(command, _session, counter, data);
            raw = _key is null ? ZkSecureCrypto.PlainFrame(packet) : ZkSecureCrypto.SecureFrame(packet, _key);
        }
        else
        {
            raw = ZkProtocol.Frame(command, _session, _reply, data);
        }
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(_ct);
        timer.CancelAfter(_timeout);
        await _stream.WriteAsync(raw, timer.Token);
    }

    /// <summary>One packet: the 8-byte TCP header, then that many bytes — opened
    /// first when the machine sent them under the secure channel.</summary>
    private async Task<(ushort Command, byte[] Data, ushort Reply)> ReceiveAsync()
    {
        // One timer covers both the header read and the body read, so _timeout bounds the whole
        // packet.
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(_ct);
        timer.CancelAfter(_timeout);

        var top = new byte[8];
        await _stream.ReadExactlyAsync(top, timer.Token);
        bool encrypted = top.AsSpan(0, 4).SequenceEqual(ZkSecureCrypto.SecureMagic);
        if (!encrypted && !top.AsSpan(0, 4).SequenceEqual(ZkProtocol.Magic))
            throw new AttendanceMachineException("The machine answered in a way LORNELOR doesn't understand. It may not be a ZKTeco-type machine, or it may use UDP only.");

        int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(top.AsSpan(4));
        // Accepts at least a header's 8 bytes and at most 16 MiB (16,777,216), so a bad length
        // can't force a huge allocation.
        if (length < 8 || length > 16 << 20)
            throw new AttendanceMachineException("The machine sent a packet LORNELOR can't read.");
        var packet = new byte[length];
        await _stream.ReadExactlyAsync(packet, timer.Token);

        if (encrypted)
        {
            if (_key is null) throw new AttendanceMachineException("The machine sent an encrypted packet before a secure session was agreed.");
            try { packet = ZkSecureCrypto.OpenSecure(packet, _key); }
            catch (InvalidDataException ex) { throw new AttendanceMachineException(ex.Message, ex); }
        }
        ushort command = BinaryPrimitives.ReadUInt16LittleEndian(packet);
        // Offset 4 is the header's session field, and OpenAsync takes the session from this third
        // value.
        ushort reply = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(4));
        // Only plain framing follows the machine's reply number; secure frames are numbered by
        // _counter.
        if (!_secure) _reply = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(6));
        return (command, packet[8..], reply);
    }

    /// <summary>How many users and how many punches the machine holds,
    /// as it counts them.</summary>
    public async Task<(int Users, int Punches)> SizesAsync()
    {
        var (command, data, _) = await SendAsync(ZkProtocol.GetFreeSizes, []);
        // Needs at least 36 bytes so that the 32-bit counts at offsets 16 (users) and 32 (punches)
        // can be read.
        if (command != ZkProtocol.AckOk || data.Length < 36)
            throw new AttendanceMachineException("The machine didn't say how many punches it holds.");
        return (BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(16)), BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(32)));
    }

    public async Task<List<MachineUser>> UsersAsync(int count) =>
        ZkProtocol.ParseUsers(await ReadBufferAsync(ZkProtocol.UserTempRrq, ZkProtocol.FctUser), count);

    /// <summary>The machine's users, each byte-for-byte as it keeps them, for
    /// writing a name back.</summary>
    public async Task<List<(string UserId, byte[] Record)>> RawUsersAsync(int count) =>
        ZkProtocol.RawUsers(await ReadBufferAsync(ZkProtocol.UserTempRrq, ZkProtocol.FctUser), count);

    /// <summary>Writes one user back, the way the machine wants to be told.</summary>
    public async Task WriteUserAsync(byte[] record)
    {
        var (command, _, _) = await SendAsync(ZkProtocol.UserWrq, record);
        if (command != ZkProtocol.AckOk)
            throw new AttendanceMachineException($"The machine didn't accept the change of name (it answered {command}). It may not allow changes from PC software.");
    }

    /// <summary>Asks the machine to refresh its data before it is read.</summary>
    public async Task RefreshAsync()
    {
        // Some kinds don't answer it, so the wait times out; only the operator's cancel is passed on.
        try { await SendAsync(ZkProtocol.RefreshData, []); }
        catch (AttendanceMachineException) { }
        catch (OperationCanceledException) when (!_ct.IsCancellationRequested) { }
    }

    public async Task<List<MachinePunch>> PunchesAsync(int count, IReadOnlyList<MachineUser> users)
    {
        var data = await ReadBufferAsync(ZkProtocol.AttLogRrq, 0);
        // The 8-byte punch records name a user by position, so the users
        // are numbered in that order here too.
        var byPlace = users.Select((u, i) => (i + 1, u.UserId)).ToDictionary(x => x.Item1, x => x.UserId);
        return ZkProtocol.ParsePunches(data, count, byPlace);
    }

    /// <summary>Reads one of the machine's buffers: whole in the answer, or a
    /// chunk at a time when the machine only says its size.</summary>
    private async Task<byte[]> ReadBufferAsync(ushort command, int fct)
    {
        // Byte 0 is 1, bytes 1–2 hold the buffer's command, bytes 3–6 hold fct, and bytes 7–10
        // stay zero.
        var request = new byte[11];
        request[0] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(request.AsSpan(1), command);
        BinaryPrimitives.WriteInt32LittleEndian(request.AsSpan(3), fct);

        if (_secure) return await ReadBufferSecureAsync(request);

        var (command2, data, _) = await SendAsync(ZkProtocol.DataWrrq, request);

        if (command2 == ZkProtocol.Data) return data;

        if (command2 != ZkProtocol.AckOk || data.Length < 5)
            throw new AttendanceMachineException("The machine didn't send its records.");

        // Otherwise it's an acknowledgement whose bytes 1–4 give the size, capped at 128 MiB
        // (134,217,728).
        int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(1));
        if (size < 0 || size > 128 << 20)
            throw new AttendanceMachineException("The machine said its records are of an impossible size.");
        using var all = new MemoryStream(size);
        // Reads in MaxChunk pieces, so 100,000 bytes are asked for as 65,472 from 0 and 34,528
        // from 65,472.
        for (int start = 0; start < size; start += ZkProtocol.MaxChunk)
            await ReadChunkAsync(start, Math.Min(ZkProtocol.MaxChunk, size - start), all);
        // The answer to the release isn't checked.
        await SendAsync(ZkProtocol.FreeData, []);
        return all.ToArray();
    }

    /// <summary>The same read over the secure channel: the machine answers with
    /// the data itself or its size, and the data is then asked for in 16 KB
    /// ranges. Empty acknowledgements in between are skipped.</summary>
    private async Task<byte[]> ReadBufferSecureAsync(byte[] request)
    {
        // DataWrrq reads the machine's common buffer — which an older request
        // left holding its last piece. FreeData says release it.
        await SendAsync(ZkProtocol.FreeData, []);
        var (command, data, _) = await SendAsync(ZkProtocol.DataWrrq, request);
        int skips = 0;
        // Reads past up to three empty acknowledgements without sending anything.
        while (command == ZkProtocol.AckOk && data.Length == 0 && skips < 3)
        { (command, data, _) = await ReceiveAsync(); skips++; }
        if (command == ZkProtocol.Data || command == AckData) return data;
        if ((command != ZkProtocol.PrepareData && command != ZkProtocol.AckOk) || data.Length < 4)
        {
            // An empty buffer spreads two ways across the firmwares: a
            // prepare of length zero, or an acknowledgement with nothing in it.
            if ((command == ZkProtocol.PrepareData || command == ZkProtocol.AckOk) && data.Length == 0)
                return [];
            throw new AttendanceMachineException($"The machine didn't send its records (it answered {command}).");
        }
        // The size is the 32-bit number at offset 1 when byte 0 is zero, that number is positive,
        // and the number at offset 5 repeats it or is zero. Otherwise the size is the number at
        // offset 0. For example, 00 10 27 00 00 10 27 00 00 gives 10,000.
        int size = data.Length >= 9 && data[0] == 0
            && BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(1)) is var len && len > 0
            && (len == BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(5)) || BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(5)) == 0)
            ? len
            : BinaryPrimitives.ReadInt32LittleEndian(data);
        if (size < 0 || size > 128 << 20)
            throw new AttendanceMachineException("The machine said its records are of an impossible size.");
        using var all = new MemoryStream(size);
        while (all.Length < size)
        {
            // Asks in 16 KiB ranges from wherever the data stopped, so 40,000 bytes go as 16,384,
            // 16,384 and 7,232. A short answer is asked for again from its end.
            int wanted = (int)Math.Min(16 << 10, size - all.Length);
            var range = new byte[8];
            BinaryPrimitives.WriteInt32LittleEndian(range, (int)all.Length);
            BinaryPrimitives.WriteInt32LittleEndian(range.AsSpan(4), wanted);
            (command, data, _) = await SendAsync(ZkProtocol.DataReady, range);
            // && binds tighter than ||, so a prepare of any length or an empty acknowledgement is
            // skipped, up to five times.
            for (int skip = 0; (command == ZkProtocol.PrepareData || command == ZkProtocol.AckOk && data.Length == 0) && skip < 5; skip++)
                (command, data, _) = await ReceiveAsync();
            // An empty answer is refused, so every pass adds bytes and the loop ends. The check
            // below keeps the total from passing size.
            if ((command != ZkProtocol.Data && command != ZkProtocol.AckOk && command != AckData) || data.Length == 0)
                throw new AttendanceMachineException("The machine stopped sending its records part way. Try again.");
            if (data.Length > wanted) throw new AttendanceMachineException("The machine sent more than was asked for.");
            all.Write(data);
        }
        try { await SendAsync(ZkProtocol.FreeData, []); } catch (AttendanceMachineException) { }
        return all.ToArray();
    }

    private async Task ReadChunkAsync(int start, int size, MemoryStream into)
    {
        var range = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(range, start);
        BinaryPrimitives.WriteInt32LittleEndian(range.AsSpan(4), size);
        var (command, data, _) = await SendAsync(ZkProtocol.DataReady, range);

        if (command == ZkProtocol.Data)
        {
            into.Write(data);
            return;
        }
        if (command != ZkProtocol.PrepareData)
            throw new AttendanceMachineException("The machine stopped sending its records part way.");

        // A length, then the chunk itself in pieces, then an acknowledgement.
        int expected = data.Length >= 4 ? (int)BinaryPrimitives.ReadUInt32LittleEndian(data) : size, got = 0;
        ushort cmd;
        while (true)
        {
            (cmd, var piece, _) = await ReceiveAsync();
            if (cmd != ZkProtocol.Data) break;
            into.Write(piece);
            got += piece.Length;
        }
        if (cmd != ZkProtocol.AckOk)
            throw new AttendanceMachineException("The machine stopped sending its records part way.");
        if (got < expected)
            throw new AttendanceMachineException("The machine sent fewer records than it said. Try again.");
    }

    public async Task CloseAsync()
    {
        // Cleared before sending, so a second call does nothing and a failed exit isn't retried.
        if (!_open) return;
        _open = false;
        // Leave the machine but never hang on a machine that's gone silent.
        // Over the secure channel nothing is read back.
        try
        {
            if (_secure)
                await WriteAsync(ZkProtocol.Exit, []);
            else
                await SendAsync(ZkProtocol.Exit, []);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or AttendanceMachineException) { }
    }

    public async ValueTask DisposeAsync()
    {
        await CloseAsync();
        _client.Dispose();
    }
}
