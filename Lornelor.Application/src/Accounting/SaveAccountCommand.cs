using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Accounting;

// The master of an account: what it is, where it stands in the hierarchy,
// and the optional detail - how the name prints, the address, whom to
// contact, the tax numbers.
public record AccountMasterDetails(
    string Alias = null,
    string PrintName = null,
    string Address = null,
    string City = null,
    string Country = null,
    string Phone = null,
    string Mobile = null,
    string Email = null,
    string ContactPerson = null,
    string Ntn = null,
    string Strn = null);

/// <summary>
/// Type and Details default to null and IsActive to true, so a request can give just the ids, code,
/// name and group flag.
/// </summary>
public record SaveAccountCommand(
    Guid? AccountId,
    Guid? ParentId,
    string Code,
    string Name,
    bool IsGroup,
    AccountType? Type = null,
    bool IsActive = true,
    AccountMasterDetails Details = null) : IRequest<Result<Guid>>;
