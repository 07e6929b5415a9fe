namespace Lornelor.Application.Features.Account;

/// <summary>
/// Value equality covers all four fields, so the same business Id with a different Name, Code or
/// IManage is a different value.
/// </summary>
public sealed record AccountBusinessDto(Guid Id, string Name, string Code, bool IManage);

/// <summary>
/// PartyLimitsJson travels as raw text and is not parsed here. Nothing in this type keeps
/// BusinessId unique within one person's Access list.
/// </summary>
public sealed record BusinessAccessDto(
    Guid BusinessId,
    Domain.Enums.UserRole Role,
    Guid? ShopRoleId,
    bool IsActive,
    string? PartyLimitsJson);

/// <summary>
/// One person across the whole operator business. Phone, email, CNIC,
/// designation and department are nullable, as they are not always present.
/// </summary>
public sealed record AccountPersonDto(
    Guid Id,
    string? Username,
    string FullName,
    string? Email,
    string? Mobile,
    string? Designation,
    string? Department,
    string? Cnic,
    bool IsOwner,
    bool IsActive,
    bool IsLocked,
    bool MustChangePassword,
    DateTime? LastLoginOn,
    IReadOnlyList<BusinessAccessDto> Access,
    // True when the acting operator may edit this row.
    bool CanEdit,
    // A visiting (temporary) account, with the day its access ends and the
    // name of whoever invited it.
    bool IsVisiting = false,
    DateTime? AccessUntil = null,
    string? Invitation = null,
    // A person who signs in with their own account.
    bool OwnSignIn = false,
    // A visiting membership whose access has ended.
    bool AccessEnded = false);
