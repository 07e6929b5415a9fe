using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Lornelor.Update.Core;

/// <summary>
/// Ties an update to LORNELOR publishing it, not whoever can write to the public bucket.
/// </summary>
/// <remarks>
/// Each build verifies published files against a signature whose private half is
/// not public. Signatures are ECDSA P-256 over SHA-256, in IEEE P1363 format.
/// </remarks>
public static partial class ReleaseSignature
{
    /// <summary>
    /// The private half. LORNELOR_RELEASE_KEY overrides the default location.
    /// </summary>
    public static string DefaultKeyPath
    {
        get
        {
            // An empty LORNELOR_RELEASE_KEY counts as unset and falls back to the profile path.
            var overridden = System.Environment.GetEnvironmentVariable("LORNELOR_RELEASE_KEY");
            if (!string.IsNullOrEmpty(overridden))
                return overridden;

            return System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                "LORNELOR-keys", "lornelor-release-signing.pem");
        }
    }

    /// <summary>Signature beside the artifact it covers, in the public bucket.</summary>
    public const string Extension = ".sig";

    /// <summary>
    /// SubjectPublicKeyInfo, base64: both keys the app treats as valid. The second
    /// one exists so the key that signs releases can be rotated without updating
    /// every installed copy first.
    /// </summary>
    public static readonly IReadOnlyList<string> TrustedKeys =
    [
        // 2026 key. It stays first so it is tried before the fallback.
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEN5XgEo9WvJM5UtL6KbJCz5SlFEBQgVBW1cAElxyqr8aMbYgpZC247G688gUDOpLGO8CcUyNfSyW99WMSEbGI9Q==",
        // 2025 key, still carried so a manifest signed with it verifies.
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiZr2QtNmqfXuGDfTqlce2L8YzXTsUU/Cz6f73wHU5Ek9s3FkO9CbiFSOj0hb5hPg/63T9vP5lwRZ2LOvUlAphQ=="
    ];

#if !NETFRAMEWORK
    /// Raw r=s, which .NET produces for SHA256 + ECDSA P-256.
    public static string Sign(byte[] data, ECDsa key) =>
        Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
#endif

    /// <summary>
    /// True when the signature was made by one of <see cref="TrustedKeys"/>.
    /// Every failure is a plain false: a tampered manifest must do no harm by
    /// reaching this and throwing.
    /// </summary>
    public static bool Verify(byte[] data, string? signature, IEnumerable<string>? trustedKeys = null)
    {
        if (string.IsNullOrWhiteSpace(signature)) return false;

        byte[] sig;
        // Surrounding whitespace, such as a trailing newline, is ignored. Malformed base64 is a
        // plain false, not an exception.
        try { sig = Convert.FromBase64String(signature.Trim()); }
        catch (FormatException) { return false; }

        // Null means TrustedKeys. An empty list means nothing can verify. The first key that
        // verifies wins, so order only changes how many keys are tried.
        foreach (var trusted in trustedKeys ?? TrustedKeys)
        {
            try
            {
#if NETFRAMEWORK
                if (VerifyP1363(data, sig, Convert.FromBase64String(trusted)))
                    return true;
#else
                // A fresh key for each entry. The using disposes it whether or not verification
                // succeeds.
                using var key = ECDsa.Create();
                // A malformed entry throws here and is caught below, so the next key is still
                // tried.
                key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(trusted), out _);
                if (key.VerifyData(data, sig, HashAlgorithmName.SHA256,
                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return true;
#endif
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            {
                // One unusable entry must not stop the next one being tried.
                continue;
            }
        }

        return false;
    }

#if !NETFRAMEWORK
    /// <summary>
    /// Same base64 SubjectPublicKeyInfo form as the TrustedKeys entries, so the result can be added
    /// there as it is.
    /// </summary>
    public static string PublicKeyOf(ECDsa key) =>
        Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    public static ECDsa LoadKey(string path)
    {
        // The caller owns the returned key and must dispose it.
        var key = ECDsa.Create();
        key.ImportFromPem(System.IO.File.ReadAllText(path));
        return key;
    }

    /// <summary>
    /// New P-256 key in PKCS#8 PEM. It goes to a path that does not exist yet: a
    /// signing key that quietly overwrote the old one would orphan every installed
    /// copy, so rotation is always a deliberate new file.
    /// </summary>
    public static ECDsa CreateKey(string path)
    {
        // Checked before anything is created, so a refused call leaves the disk untouched.
        if (System.IO.File.Exists(path))
            throw new System.IO.IOException($"{path} already exists: a signing key is never overwritten.");

        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Creates the key folder on first use, such as LORNELOR-keys under the profile.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // PKCS#8 PEM is the form LoadKey reads back with ImportFromPem.
        System.IO.File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem());
        return key;
    }
#endif
}
