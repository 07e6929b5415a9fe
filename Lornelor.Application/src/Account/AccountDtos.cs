/*
 * MediatR request records and result shapes for reading an account summary, listing its people and
 * saving a person with per-business access; each request's response is wrapped in Common.Result.
 */
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Account;

public sealed record AccountSummaryDto(
    Guid Id,
    string Name,
    string Code,
    bool IAmOwner,
    IReadOnlyList<AccountBusinessDto> Businesses,
    int BusinessesAllowed,
    int UsersAllowed,
    int UsersSignedIn,
    DateTime? PaidUntil,
    DateTime? TrialEndsOn);

public sealed record GetAccountQuery : MediatR.IRequest<Common.Result<AccountSummaryDto>>;

/// <summary>
/// IncludeInactive defaults to true, so a bare query also asks for inactive people.
/// </summary>
public sealed record GetAccountPeopleQuery(bool IncludeInactive = true)
    : MediatR.IRequest<Common.Result<IReadOnlyList<AccountPersonDto>>>;

/// <summary>
/// One business grant per entry; omitted fields leave it active with no shop role or party limits.
/// </summary>
public sealed record BusinessAccessInput(
    Guid BusinessId,
    UserRole Role,
    Guid? ShopRoleId = null,
    bool IsActive = true,
    string? PartyLimitsJson = null);

public sealed partial record SaveAccountPersonCommand(
    Guid? Id,
    string Username,
    string FullName,
    string? Email,
    string? Password,
    IReadOnlyList<BusinessAccessInput> Access,
    string? Mobile = null,
    string? Designation = null,
    string? Department = null,
    string? Cnic = null,
    bool? IsVisiting = null,
    DateTime? AccessUntil = null) : MediatR.IRequest<Common.Result<Guid>>;
