/*
 * Immutable records describe a sign-in result with an access token, expiry, user identity and
 * company, a list of selectable businesses, and a request that names one business by its id.
 */
namespace Lornelor.Shared.Contracts;

/// <summary>
/// Only the first nine values are required; the refresh, storage, business and email values default
/// to null or false when omitted.
/// </summary>
public sealed record TokenResponse(
    string AccessToken,
    DateTime ExpiresAtUtc,
    Guid UserId,
    string Username,
    string FullName,
    int Role,
    string Permissions,
    bool MustChangePassword,
    Guid CompanyId,
    string? RefreshToken = null,
    DateTime? RefreshExpiresAtUtc = null,
    string? Notice = null,
    ShopStorageAccess? Storage = null,
    string? ShopCode = null,
    IReadOnlyList<BusinessOption>? Businesses = null,
    bool ChooseBusiness = false,
    string? AccountCode = null,
    string? BusinessName = null,
    bool IsOwner = false,
    bool MustVerifyEmail = false,
    string? Email = null,
    DateTime? EmailConfirmBy = null);

/// <summary>
/// Group is optional and defaults to null.
/// </summary>
public sealed record BusinessOption(
    Guid Id,
    string Name,
    string Code,
    string? Group = null);

public sealed record SwitchBusinessRequest(
    Guid BusinessId);
