using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth;

/// <summary>
/// Passwordless sign-in for an administrator's or manager's own laptop. Each
/// laptop has its own key; the server keeps only the public half and checks a
/// signed, short-lived challenge against it.
/// </summary>
public static class FingerprintSignIn
{
    public const string NotAllowedMessage = "Fingerprint sign-in is for administrators and managers.";

    /// <summary>
    /// What a stored key proof starts with in the shared key column.
    /// </summary>
    public const string PublicKeyPrefix = "pk:";

    private const string Heading = "LORNELOR fingerprint sign-in";
    private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(5);
    /// <summary>
    /// This lives only in this process's memory, shared by every caller in it; it is how a
    /// challenge answers once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> Used = new();

    public static bool IsAllowedFor(UserRole role) =>
        role == UserRole.Administrator || role == UserRole.Manager;

    /// <summary>In a group the role on the login isn't used: the owner, or an active Administrator or
    /// Manager access to any of its businesses, decides.</summary>
    public static async Task<bool> IsAllowedForAsync(IApplicationDbContext db, ApplicationUser user, CancellationToken ct) =>
        user.ClientId is null ? IsAllowedFor(user.Role)
            : user.IsOwner || await db.BusinessAccess.AsNoTracking().AnyAsync(a => a.UserId == user.Id && a.IsActive && !a.IsDeleted
                && (a.Role == UserRole.Administrator || a.Role == UserRole.Manager), ct);

    /// <summary>The line the Windows key signs, carrying the name the key answers to and the moment it was cut.</summary>
    public static string NewChallenge(string keyId)
    {
        byte[] nonce = RandomNumberGenerator.GetBytes(16);
        // Sixteen random bytes give 32 hex characters, so two challenges cut in the same tick
        // still differ. A key name containing '|' would split into extra parts and never verify.
        return $"{Heading}|{keyId}|{DateTime.UtcNow:O}|{Convert.ToHexString(nonce)}";
    }

    /// <summary>
    /// True when the line carries LORNELOR's own heading and key name, is still
    /// fresh, and the signature on it checks against this public key; each
    /// challenge answers once, so one sent twice is refused. Only the public
    /// half is involved.
    /// </summary>
    public static bool Verify(string publicKey, string keyId, string challenge, string signature, DateTime utcNow)
    {
        var parts = challenge.Split('|');
        // Duration() makes the window two-sided, so a timestamp up to five minutes ahead of utcNow
        // also passes.
        if (parts.Length != 4 || parts[0] != Heading || parts[1] != keyId ||
            !DateTime.TryParse(parts[2], null, System.Globalization.DateTimeStyles.RoundtripKind, out var issued) ||
            (utcNow - issued.ToUniversalTime()).Duration() > MaxAge)
            return false;

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(challenge), Convert.FromBase64String(signature),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return false;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }

        // Entries older than ten minutes are dropped. The issue time is within five minutes of
        // when the entry was stored, so any dropped challenge already fails the freshness check.
        foreach (var entry in Used.Where(u => utcNow - u.Value > MaxAge * 2).Select(u => u.Key).ToList())
            Used.TryRemove(entry, out _);
        // This is reached only after the signature checks, so a bad signature never uses up a
        // challenge.
        return Used.TryAdd(challenge, utcNow);
    }

    /// <summary>
    /// True when the challenge names <paramref name="keyId"/>, is still fresh,
    /// and was signed by this laptop's own key.
    /// </summary>
    public static bool Matches(ApplicationUser user, string keyId,
        string challenge, string signature, DateTime utcNow)
    {
        var key = user.ListFingerprintKeys().FirstOrDefault(k => k.KeyId == keyId);
        // Stored proofs without the "pk:" prefix never match, and the prefix is stripped before
        // the key is read.
        return key is not null && key.ProofHash.StartsWith(PublicKeyPrefix, StringComparison.Ordinal)
               && Verify(key.ProofHash[PublicKeyPrefix.Length..], keyId, challenge, signature, utcNow);
    }
}
