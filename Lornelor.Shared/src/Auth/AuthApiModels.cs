/*
 * Defines the records that the login and register endpoints send and receive, and the relative
 * route paths for those two endpoints.
 */
namespace Lornelor.Shared.Auth;

public sealed record AuthLoginRequest(string Username, string Password);

/// <summary>
/// Only username, password and full name are required; email, mobile and company name default to
/// null, and Role defaults to 1 when omitted.
/// </summary>
public sealed record AuthRegisterRequest(
    string Username,
    string Password,
    string FullName,
    string? Email = null,
    string? Mobile = null,
    string? CompanyName = null,
    int Role = 1
);

public sealed record AuthUserResponse(
    Guid UserId,
    string Username,
    string FullName,
    int Role,
    string Permissions,
    bool MustChangePassword,
    AuthCompanyResponse Company
);

public sealed record AuthRegisterResponse(
    Guid UserId,
    string Username,
    string FullName,
    AuthCompanyResponse Company
);

public sealed record AuthErrorResponse(string Error);

public sealed record AuthCompanyResponse(
    Guid CompanyId,
    string Name,
    string? TradingName,
    string? Phone,
    string? Mobile,
    string? Email,
    string? AddressLine1,
    string? City,
    string? Country,
    string CurrencyCode,
    string CurrencySymbol
);

/// <summary>
/// The paths have no leading slash, so they are relative.
/// </summary>
public static class AuthApiRoutes
{
    public const string Login = "api/auth/login";
    public const string Register = "api/auth/register";
}
