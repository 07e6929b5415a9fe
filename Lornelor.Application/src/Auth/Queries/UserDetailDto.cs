/*
 * Carries one user's account details as an immutable record: identity, role, lock and login state,
 * permissions and audit stamps.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth.Queries;

/// <summary>
/// Lock state, failed attempts and lock expiry are separate fields that the record never derives
/// from one another.
/// </summary>
public sealed record UserDetailDto(
    Guid Id,
    string Username,
    string FullName,
    string Email,
    UserRole Role,
    string RoleName,
    bool IsActive,
    bool IsLocked,
    int FailedLoginAttempts,
    DateTime? LastLoginOn,
    DateTime? LockedUntil,
    string? Permissions,
    DateTime CreatedOn,
    string? CreatedBy,
    DateTime ModifiedOn,
    string? ModifiedBy);
