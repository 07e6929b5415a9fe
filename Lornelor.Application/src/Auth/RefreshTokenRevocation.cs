using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Auth;

/// <summary>
/// Revoking a refresh token stops the next refresh, but an access token is sent as-is and
/// only its own clock stops it. So revoking doesn't end a sign-in already under way.
/// </summary>
internal static class RefreshTokenRevocation
{
    /// <summary>
    /// Every live refresh token the user holds on the one device named, revoked. A blank
    /// device id counts as "unknown". Any other device of the same user keeps its own token.
    /// </summary>
    public static async Task RevokeDeviceAsync(
        IApplicationDbContext db, Guid userId, string deviceId, CancellationToken cancellationToken)
    {
        // Spaces around an id are ignored, so " pc1 " revokes the tokens of "pc1".
        var device = string.IsNullOrWhiteSpace(deviceId) ? "unknown" : deviceId.Trim();

        // Only tokens not yet revoked are loaded, so an earlier revocation is left as it was.
        var tokens = await db.RefreshTokens
            .Where(t => t.UserId == userId && t.DeviceId == device && t.RevokedAtUtc == null)
            .ToListAsync(cancellationToken);

        foreach (var token in tokens)
            token.Revoke();

        // When nothing matched, nothing is written, so calling this twice changes nothing the
        // second time.
        if (tokens.Count > 0)
            await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Every live refresh token the user holds, revoked, so the next refresh from
    /// any device is refused.
    /// </summary>
    public static async Task RevokeAllForUserAsync(
        IApplicationDbContext db, Guid userId, CancellationToken cancellationToken)
    {
        var tokens = await db.RefreshTokens
            .Where(t => t.UserId == userId && t.RevokedAtUtc == null)
            .ToListAsync(cancellationToken);

        foreach (var token in tokens)
            token.Revoke();

        if (tokens.Count > 0)
            await db.SaveChangesAsync(cancellationToken);
    }
}
