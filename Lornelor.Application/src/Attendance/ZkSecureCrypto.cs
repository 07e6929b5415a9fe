using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;

namespace Lornelor.Application.Features.Attendance;

/// <summary>
/// The cryptography of the ZKTeco "secure connection" protocol: packet checksums and
/// framing, the masked and RSA-encrypted key messages of the key exchange, the session
/// key, and the AES-256-CBC frames of the encrypted channel.
/// </summary>
public static class ZkSecureCrypto
{
    /// <summary>The frame opener of an encrypted packet.</summary>
    public static readonly byte[] SecureMagic = [0x50, 0x50, 0x83, 0x7C];

    // Command codes of the secure-connection exchange.
    public const ushort Challenge = 6001;
    public const ushort AuthLock = 2032;
    public const ushort AuthExt = 1106;
    public const ushort OptionsWrite = 12;
    public const ushort DmcExchange = 10063;
    public const ushort KeyExchange = 10064;
    public const ushort ConfirmSession = 10065;

    private const uint CrcSeed = 0xFFEEBBAAu;

    /// <summary>The standard ZKTeco 16-bit ones'-complement checksum.</summary>
    public static ushort Checksum(ReadOnlySpan<byte> data)
    {
        // A long accumulator leaves room for every 16-bit word to be added before the carries are
        // folded, so large packets cannot overflow it.
        long sum = 0;
        int i = 0;
        // Bytes are summed as little-endian 16-bit words. An odd trailing byte is then added alone
        // as a low byte.
        for (; i + 1 < data.Length; i += 2)
        {
            sum += data[i] | (data[i + 1] << 8);
        }

        if (i < data.Length)
        {
            sum += data[i];
        }

        // Fold the carries back in until the sum fits in 16 bits. For example, 0x1FFFE becomes
        // 0xFFFE + 0x1 = 0xFFFF.
        while ((sum >> 16) > 0)
        {
            sum = (sum & 0xFFFF) + (sum >> 16);
        }

        // For example, data {0x01, 0x02} sums to 0x0201 and gives the checksum 0xFDFE.
        return (ushort)(~sum & 0xFFFF);
    }

    /// <summary>One ZK packet: [cmd][checksum][session][reply][data] (8-byte header).</summary>
    public static byte[] Packet(ushort command, ushort session, ushort reply, ReadOnlySpan<byte> data)
    {
        // The new array starts zeroed, so the checksum field is still zero while the checksum is
        // computed over the whole packet.
        byte[] pkt = new byte[8 + data.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(pkt, command);
        BinaryPrimitives.WriteUInt16LittleEndian(pkt.AsSpan(4), session);
        BinaryPrimitives.WriteUInt16LittleEndian(pkt.AsSpan(6), reply);
        data.CopyTo(pkt.AsSpan(8));
        // This must be the last write, because the checksum covers the header and data written
        // above it.
        BinaryPrimitives.WriteUInt16LittleEndian(pkt.AsSpan(2), Checksum(pkt));
        return pkt;
    }

    /// <summary>Wrap a packet in the plain frame: magic + length + packet.</summary>
    public static byte[] PlainFrame(byte[] packet)
    {
        byte[] frame = new byte[8 + packet.Length];
        ZkProtocol.Magic.CopyTo(frame, 0);
        // The length counts the packet only, not the 8-byte magic and length header.
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), (uint)packet.Length);
        packet.CopyTo(frame, 8);
        return frame;
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// The protocol's CRC32: the standard reflected CRC-32 table with a fixed seed and
    /// no final inversion.
    /// </summary>
    public static uint Crc(ReadOnlySpan<byte> data)
    {
        uint crc = CrcSeed;
        foreach (byte b in data)
        {
            // Table-driven reflected CRC, taking the low byte of the running value first.
            crc = (crc >> 8) ^ CrcTable[(b ^ (byte)crc) & 0xFF];
        }

        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        uint[] table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++)
            {
                // 0xEDB88320 is the reflected form of the standard CRC-32 polynomial.
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }

            table[i] = c;
        }

        return table;
    }

    /// <summary>The DmcExchange message: ascii(base64) of the masked frame.</summary>
    public static byte[] DmcPayload(byte type, ReadOnlySpan<byte> body) =>
        System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(Scramble(DmcPlain(type, body))));

    /// <summary>
    /// Unpack the machine's DmcExchange reply (ascii(base64) of the masked frame).
    /// Returns the type byte and the unpacked bytes.
    /// </summary>
    public static (byte Type, byte[] Body) ParseDmcPayload(byte[] ascii) =>
        ParseDmcPlain(Scramble(Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(ascii).Trim().TrimEnd('\0'))));

    /// <summary>
    /// RSA-encrypt a key message the way the machine expects: the plain frame,
    /// encrypted under its RSA public key, as ascii(base64).
    /// </summary>
    public static byte[] RsaDmcPayload(byte type, ReadOnlySpan<byte> body, RSA publicKey) =>
        System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(publicKey.Encrypt(DmcPlain(type, body), RSAEncryptionPadding.Pkcs1)));

    /// <summary>
    /// Decode an RSA-encrypted key message: RSA-decrypt the ascii(base64) reply under the
    /// private key and unpack the frame. Returns its message type and body.
    /// </summary>
    public static (byte Type, byte[] Body) ParseRsaDmcPayload(byte[] ascii, RSA privateKey) =>
        ParseDmcPlain(privateKey.Decrypt(
            Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(ascii).Trim().TrimEnd('\0')), RSAEncryptionPadding.Pkcs1));

    /// <summary>The RSA public key as PEM text, 64 characters per line.</summary>
    public static string PublicPem(RSA rsa)
    {
        string body = Convert.ToBase64String(rsa.ExportRSAPublicKey());
        // Ceiling division gives the line count. For example, 392 base64 characters make 7 lines,
        // and the last holds 8.
        IEnumerable<string> lines = Enumerable.Range(0, (body.Length + 63) / 64)
            .Select(i => body.Substring(i * 64, Math.Min(64, body.Length - i * 64)));
        return "-----BEGIN RSA PUBLIC KEY-----\n" + string.Join("\n", lines) + "\n-----END RSA PUBLIC KEY-----\n";
    }

    /// <summary>Read an RSA public key from PEM text, ignoring everything but the base64.</summary>
    public static RSA ImportPublicPem(string pem)
    {
        // The header and footer must be removed before filtering, because their letters would
        // otherwise pass the filter into the base64.
        string base64 = new(pem
            .Replace("-----BEGIN RSA PUBLIC KEY-----", "")
            .Replace("-----END RSA PUBLIC KEY-----", "")
            .Where(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '=')
            .ToArray());
        RSA rsa = RSA.Create();
        // The key is read as a PKCS#1 RSAPublicKey, matching what PublicPem exports.
        rsa.ImportRSAPublicKey(Convert.FromBase64String(base64), out _);
        return rsa;
    }

    /// <summary>The AA BB / type / 16-bit length / data / CRC32 frame a key message carries.</summary>
    private static byte[] DmcPlain(byte type, ReadOnlySpan<byte> body)
    {
        // A 5-byte header plus the body plus a 4-byte CRC. A 10-byte body gives 19 bytes.
        byte[] plain = new byte[5 + body.Length + 4];
        plain[0] = 0xAA;
        plain[1] = 0xBB;
        plain[2] = type;
        // The length field is 16 bits, so the body must stay below 65536 bytes.
        BinaryPrimitives.WriteUInt16LittleEndian(plain.AsSpan(3), (ushort)body.Length);
        body.CopyTo(plain.AsSpan(5));
        // The CRC covers the body only, not the AA BB, type or length bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(plain.AsSpan(5 + body.Length), Crc(body));
        return plain;
    }

    private static (byte Type, byte[] Body) ParseDmcPlain(byte[] plain)
    {
        // 9 bytes is the smallest frame: the 5-byte header and 4-byte CRC around an empty body.
        // The type byte is passed through unchecked.
        if (plain.Length < 9 || plain[0] != 0xAA || plain[1] != 0xBB)
        {
            throw new InvalidDataException("The machine's key message isn't readable.");
        }

        ushort length = BinaryPrimitives.ReadUInt16LittleEndian(plain.AsSpan(3));
        // The length is a ushort, so this int sum cannot overflow.
        if (5 + length + 4 > plain.Length)
        {
            throw new InvalidDataException("The machine's key message is cut short.");
        }

        byte[] body = plain.AsSpan(5, length).ToArray();
        if (BinaryPrimitives.ReadUInt32LittleEndian(plain.AsSpan(5 + length)) != Crc(body))
        {
            throw new InvalidDataException("The machine's key message is damaged.");
        }

        return (plain[2], body);
    }

    /// <summary>
    /// XOR with the same keystream is its own inverse, so this one method both masks outgoing
    /// messages and unmasks replies.
    /// </summary>
    private static byte[] Scramble(byte[] input)
    {
        // Each byte needs its own keystream byte, so input longer than the keystream is refused
        // rather than wrapped.
        if (input.Length > Keystream.Length)
        {
            throw new InvalidDataException("A key message is too long.");
        }

        byte[] output = (byte[])input.Clone();
        for (int i = 0; i < output.Length; i++)
        {
            output[i] ^= Keystream[i];
        }

        return output;
    }

    /// <summary>
    /// The 32-byte session key: the three values (C ⊕ S, S·256 ⊕ C, C·256 ⊕ S) written
    /// as "{K0}.{K1}.{K2}" in ASCII, truncated/zero-padded to 32 bytes.
    /// </summary>
    public static byte[] SessionKey(uint client, uint server)
    {
        // The uint shifts drop the high bits. For client 1 and server 2, the keys are 3, 513 and
        // 258, giving "3.513.258": 9 bytes followed by 23 zero bytes.
        uint key0 = client ^ server;
        uint key1 = (server << 8) ^ client;
        uint key2 = (client << 8) ^ server;
        byte[] s = System.Text.Encoding.ASCII.GetBytes($"{key0}.{key1}.{key2}");
        byte[] key = new byte[32];
        // Three values of at most 10 digits plus two dots come to at most 32 characters, so the
        // Min never actually cuts the string.
        s.AsSpan(0, Math.Min(32, s.Length)).CopyTo(key);
        return key;
    }

    private static byte[] Aes(byte[] input, byte[] key, bool encrypt)
    {
        using Aes aes = System.Security.Cryptography.Aes.Create();
        // The key must be 32 bytes for AES-256, which SessionKey always returns.
        aes.Key = key;
        // No padding on either side: blocks are padded to 16 first; each block is
        // processed on its own with a zero IV.
        byte[] iv = new byte[16];
        return encrypt ? aes.EncryptCbc(input, iv, PaddingMode.None) : aes.DecryptCbc(input, iv, PaddingMode.None);
    }

    /// <summary>
    /// Encrypt a packet under the session key:
    /// [AB BB][4-byte packet length][packet][4-byte CRC of the packet], padded to 16 bytes
    /// and framed with the secure magic and the encrypted length.
    /// </summary>
    public static byte[] SecureFrame(byte[] packet, byte[] key)
    {
        int blockLen = 2 + 4 + packet.Length + 4;
        // Round up to the next multiple of 16, since AES runs here without padding. An 8-byte
        // packet gives 18 bytes, padded to 32. The filler bytes stay zero.
        int padded = (blockLen + 15) / 16 * 16;
        byte[] m = new byte[padded];
        m[0] = 0xAB;
        m[1] = 0xBB;
        // This length is the packet's own length, not the padded block's length.
        BinaryPrimitives.WriteInt32LittleEndian(m.AsSpan(2), packet.Length);
        packet.CopyTo(m, 6);
        BinaryPrimitives.WriteUInt32LittleEndian(m.AsSpan(6 + packet.Length), Crc(packet));

        byte[] enc = Aes(m, key, true);
        byte[] frame = new byte[8 + enc.Length];
        SecureMagic.CopyTo(frame, 0);
        // The outer length is the ciphertext length, which is always a multiple of 16.
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), (uint)enc.Length);
        enc.CopyTo(frame, 8);
        return frame;
    }

    /// <summary>Decrypt one inner encrypted body and return the plain packet it carries.</summary>
    public static byte[] OpenSecure(byte[] body, byte[] key)
    {
        // CBC decryption without padding only accepts whole 16-byte blocks, and an empty body has
        // nothing to open.
        if (body.Length == 0 || body.Length % 16 != 0)
        {
            throw new InvalidDataException("The machine sent an encrypted packet LORNELOR can't read.");
        }

        byte[] plain = Aes(body, key, false);
        // 10 bytes is the marker, length and CRC around an empty packet. Both the AA BB and AB BB
        // markers are accepted.
        if (plain.Length < 10 || !((plain[0] == 0xAA || plain[0] == 0xAB) && plain[1] == 0xBB))
        {
            throw new InvalidDataException("The machine sent an encrypted packet LORNELOR can't read (wrong key?).");
        }

        int len = BinaryPrimitives.ReadInt32LittleEndian(plain.AsSpan(2));
        // 8 is the smallest ZK packet, which is its header alone. The check also rejects negative
        // lengths.
        if (len < 8 || len + 10 > plain.Length)
        {
            throw new InvalidDataException("The machine sent an encrypted packet of the wrong length.");
        }

        uint crc = BinaryPrimitives.ReadUInt32LittleEndian(plain.AsSpan(6 + len));
        if (crc != 0 && crc != Crc(plain.AsSpan(6, len)))
        {
            throw new InvalidDataException("The machine sent a damaged encrypted packet.");
        }

        return plain.AsSpan(6, len).ToArray();
    }

    /// <summary>
    /// The extended-password block: an HMAC-SHA256 over the lowercase-hex MD5 of the
    /// password, keyed by the lowercase-hex HMAC of the fixed protocol strings, followed
    /// by four fixed bytes.
    /// </summary>
    public static byte[] ExtendedAuth(string password)
    {
        static string Hex(byte[] h) => Convert.ToHexString(h).ToLowerInvariant();

        // The HMAC key used later is this lowercase hex text as ASCII, not the raw digest bytes.
        string k1 = Hex(HMACSHA256.HashData("ZKTeco-secret-key"u8.ToArray(), "StandalongComm"u8.ToArray()));
        // Encoding.ASCII turns each non-ASCII character of the password into '?' before hashing.
        byte[] md5 = MD5.HashData(System.Text.Encoding.ASCII.GetBytes(password));
        byte[] k3 = HMACSHA256.HashData(System.Text.Encoding.ASCII.GetBytes(k1), System.Text.Encoding.ASCII.GetBytes(Hex(md5)));

        // A 32-byte HMAC-SHA256 followed by 4 fixed bytes makes 36 bytes.
        byte[] ext = new byte[4 + k3.Length];
        int i = 0;
        k3.CopyTo(ext.AsSpan(i, k3.Length));
        i += k3.Length;
        ext[i++] = 0xB3;
        ext[i++] = 0xF6;
        ext[i++] = 0x00;
        ext[i++] = 0x01;
        return ext;
    }

    /// <summary>
    /// The fixed keystream XORed over every masked key message.
    /// </summary>
    private static readonly byte[] Keystream = Convert.FromBase64String(
        "pnusvF387wylzY0WATa55Bv3NPymw+hVDv/056Z4FODoA9VB+9tR+TUrfmTLBfJYPJ1lWKydgxcjukKkJRotb3rEvq95jTIMJ3oR9vJG/cP4xMZ4KFj+" +
        "GSTvbJKG7od6a2wggWK+VFQraHyRiYIY6STOm2oPn1sN7P6Ehxqtvjh+epGSd0vxIfh1uLZCwGfXwwEPKxBhXaZ+SOoIaoiAnyORfbih36BU7FltTEKB" +
        "8wqf/4r3XJcNrE3UdHG8ksbvzECX7aigPoKik5a4lD5gezHXgBLmc8rF9aAfDfRPPDKrlwpgN42oC82uNSjcmmuOOvjBWT4X4csOeGlusT/y8zBdPZOzqkN0" +
        "TfTpxug14v46DuwjP+VxM8sKc8OkWWORyHR0qiASkPoGXi5VTLuu0c2S5SKk1r1isJaYc2PG20Xn1c2y9okf1jkkTYO6EdKhfidHL9t+1V19q4cFZKLI9dsA" +
        "3IA1HQz5zvCE5IaBxI2XPblElM25LN6Pwwfg4ZG5XNqRfcG/iR4B4RHl7YHA82Cri06g9ivOw5V6oqAIyzMvTBLZB9LssCvKDRxwma5I35vNWVe9oR7cepMZ" +
        "2dm/gSLR6D1lmosYz+hreg2DRCHTEASDjKrShkK1w+Ec/SeA5VtvFJpIUXacZNEkYcdfGPEprIJk30eM2Pi1r4zcoG8CnuukzRiWycayUpMkoN3/O95ctXny" +
        "kEI/QVKWNukdaICm9K78KkPUW2cnaUnKKOVtPzXvhLv6fIGpaydVX1CEymBnSdgvbhPBOUigHWnhb3nDM86E0QYJ00W8uUHdZhzSXB6HSgpc04KPrVofQUbl" +
        "9WnhxYfkhkr1xxjb4LH8IxnkYsT59CuaW8HXYEGp233HDrv6lR9fpl23EyiiqY8YgM9U+feJb4ZKRsihijAlQ+M4Rr4wb8Zf+Xns8/8esDLm+wNltpNGZncQ" +
        "wcah1XDCQ3Zz7LoACfMxoLXVA27BdjvXU4dyCyINS4n3txARxdLoUFMHpvZSw6GY1k/EAJTr6496LjWLG35fqgSrljvxwQPYhKHLesG3HfsrYvHJzDGBQNvF" +
        "5AdBNQKB4aMDDflS4zilOijApSQyuRZpOOFMnI9+FwsDeq3gqwWv5BQXhhKqQDiIlGMiya0Zp4E6QAIpu1pQvOB9u+wtOEJAcKFOyXbuWCFHOHYZoHFN8IIZ" +
        "5oWpDTPds8kle1oPX5QEI5gY7op+U1UK4BKtBnpKFXCG47qItMmLmsHuFINxY2Q3ylg+B8kcigTT4dr9vJqhoIJvSDCPHzuSEqfSFaARRKfDADBOruWYx51m" +
        "qgoZJxoSUzpesJZnUoTsN5YqSaRRlUonQXxnOZ4bzDIpDG3xj0dYCPrkIkCCoDcxzPo1zGadfZIEN9WwLLdieS16Eqbs4SvY/ZhygiZ11AzKA4b+9KNlGunC" +
        "l32CxfIzHfhXXXjdOSgVm7WVC47Paz+eiUumRoglJ3hFDvtF8PmU4FeN3opUS/tsrBylkMwbW/BLQ4AeXfYH8CtKGydg7BnpiDZlQsn6WkvWuETxrzITgHTU" +
        "Kky1OxLQ+u8CwI018UG7IomqJSiPC4hXpx+OAutyGB6HzjpKuRRUUpuLwufXhJwuXQDTFSV3BFSuiXbY5GSThfFoZKSRz6FH0o/yRSyZ5xeTOAJw0E5ftgqi" +
        "jAGe01335ypZBztOgBMcxcQu+vkdUOEq1esm+s50RxT+oYDVlF0mtrSOZBARyR9BdziicXAYk7u6JoOzUbe8RohCtHowT/DjD8dWUEtxJu8dk+CD3BtxmLiv" +
        "rAwlOe6gS+iSLtnHKBanA0J/fSwuvwZm9Qhl1qBCXGU40XAr3RqhDE8+6yZUaRnOSizAr3DK5uOqIdo6ufEGqKy8if1136IGcfEbJLz0siyY+q4aYSLc/E7f" +
        "EUyxl/g9m/MaSYDe8RrmrXa6Bwt8DSWcum9BJwzVGQexr8UaPyNbdxZqHLScAaYeDNGjhzypYQ3ocbGyDPti+W/2SBJ/1Opd41zO1g5szgvZU5ChkOso9D3r" +
        "F3UCik5QG4TCxUb5YrRA3UhhXhOISKw7GWCfcrkj7MMSEzlydcKpVn5YWN8B8pqEDrfBTKCuCHAFWliwwyD1EwYee6e289/KesyBHQVJmGHt/4YkJWs/WVVN" +
        "VhQu8fm/eXrkW0iw2myjD1yay0U4n3cjKCSGilg5PFbAvOAJp9OvY7IlunCqcckhWUQ0JjbRda9vEKNJ/BDiht6w9JZ6rNZvMsr8g1GMjPnUTL4z+6ASzbPj" +
        "HU55Zfs3j/rIU0KO2jOryNwXsrbVI+keBV3P6sREb8NLuT0WLmpc9mqGE78IeFwsj0CWI4urUMgm2ZMMYC7pn/j1Hf7IqrMFj20cAXV//Q/swX00Ger2+aqy" +
        "GDtVDWN/yezXRTMCidR5bjOeR2D0M66tx6dI0CEAiLtsejVi9sc3wfmhbY0EneREOobrcZ9oOuQ22c/4DaitgiKBWCrA8Zg6otgUBSHqyX+NnlqcL5whTlFq" +
        "nnFEvSfcABa/pfyb42RLjxDbSY/XWRX+IvG8o3c4Vx5Kbnxy+EhkndYJg+LvccWQjOlu9N6PR0L0XJXyt9Ktf+bbPghcScVnIA2/RVdulG8TMDyZ7XFNIpQy" +
        "izTM0qEQzOttl/mdJ0a80c2gyYBLP+VQ5DRyNIMVnD4zqsCz4UkYAZswtY8W4zekQ7IVehW+BTY4ExA=");
}
