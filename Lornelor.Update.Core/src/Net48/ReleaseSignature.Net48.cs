using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace Lornelor.Update.Core;

public static partial class ReleaseSignature
{
    /// <summary>
    /// The .NET Framework build runs under Mono, whose ECDsa is not implemented, so signatures are
    /// checked here: ECDSA over SHA-256, r and s concatenated at the curve's field size (IEEE P1363).
    /// Any unusable key or signature is a plain false, like every other failure of Verify.
    /// </summary>
    private static bool VerifyP1363(byte[] data, byte[] signature, byte[] subjectPublicKeyInfo)
    {
        try
        {
            if (PublicKeyFactory.CreateKey(subjectPublicKeyInfo) is not ECPublicKeyParameters key)
                return false;

            var half = (key.Parameters.N.BitLength + 7) / 8;
            if (signature.Length != 2 * half)
                return false;

            byte[] hash;
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(data);

            var signer = new ECDsaSigner();
            signer.Init(false, key);
            return signer.VerifySignature(hash,
                new BigInteger(1, signature, 0, half),
                new BigInteger(1, signature, half, half));
        }
        catch (Exception)
        {
            return false;
        }
    }
}
