using Lornelor.Domain.Enums;
using Lornelor.Shared.Contracts;

namespace Lornelor.Application.Features.Auth.Commands;

/// <summary>
/// Who signed in, with what role and permissions, into which business — what the sign-in
/// address turns into a token (<see cref="TokenResponse"/>). Businesses is the list to choose from
/// when the person may work in more than one (ChooseBusiness then asks them to pick);
/// Notice is a line to show after signing in (for example, how long a trial has left).
/// </summary>
public sealed record LoginResult(
    Guid UserId,
    string Username,
    string FullName,
    UserRole Role,
    string Permissions,
    DateTime LoginTime,
    bool MustChangePassword,
    Guid CompanyId,
    string? Notice,
    string? ShopCode,
    IReadOnlyList<BusinessOption>? Businesses,
    bool ChooseBusiness,
    string? AccountCode,
    string? BusinessName,
    bool IsOwner,
    Guid? ClientId,
    bool MustVerifyEmail,
    string? Email,
    DateTime? EmailConfirmBy);
