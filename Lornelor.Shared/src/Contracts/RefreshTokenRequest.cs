/*
 * Request record holding a refresh token and an optional device ID, which defaults to null.
 */
namespace Lornelor.Shared.Contracts;

public sealed record RefreshTokenRequest(
    string RefreshToken,
    string? DeviceId = null);
