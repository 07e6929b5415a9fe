using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Account;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth.Commands;

/// <summary>
/// Turns whether a person's sign-in (and their PIN or fingerprint at the
/// till) works, in the Team. Off, it is instead of deleting them.
/// </summary>
public sealed record SetUserActiveCommand(Guid UserId, bool IsActive) : IRequest<Result>;

/// <summary>
/// Same guard order as the password reset: counter path, permission, company, self, lookup, role,
/// DenyTouchAsync.
/// </summary>
public sealed class SetUserActiveCommandHandler : IRequestHandler<SetUserActiveCommand, Result>
{
    private static readonly HashSet<UserRole> TeamRoles =
        new() { UserRole.Manager, UserRole.Receptionist, UserRole.Staff };

    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditService _auditService;

    public SetUserActiveCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IAuditService auditService)
    {
        _context = context;
        _currentUser = currentUser;
        _auditService = auditService;
    }

    public async Task<Result> Handle(SetUserActiveCommand request, CancellationToken cancellationToken)
    {
        // Refusal only when the company id is found, the member is found and DenyTouchAsync
        // objects. Everything else goes to SetActiveHereAsync without the checks below.
        if (CurrentCompanyAccessor.ClientId is not null)
        {
            if (TenantScope.TryGetCompanyId(out var accountBusiness)
                && await TeamRoleRules.MemberAsync(_context, accountBusiness, request.UserId, cancellationToken)
                    is { } accountMember
                && await TeamRoleRules.DenyTouchAsync(_context, _currentUser, accountBusiness, accountMember, cancellationToken)
                    is { } accountNotTheirs)
            {
                return Result.Failure(accountNotTheirs);
            }
            return await AccountTeam.SetActiveHereAsync(
                _context, _currentUser, _auditService, request.UserId, request.IsActive, cancellationToken);
        }

        if (!_currentUser.HasPermission("CanManageUsers"))
        {
            return Result.Failure("You do not have permission to manage team members.");
        }

        if (_currentUser.CompanyId is not { } companyId || companyId == Guid.Empty)
        {
            return Result.Failure("Your session is not linked to a company.");
        }

        // Switching yourself off would lock the account you are standing
        // in, so that is not on the table.
        if (_currentUser.UserId is { } ownId && ownId == request.UserId)
        {
            return Result.Failure("You can't switch off your own sign-in.");
        }

        var user = await _context.Users.FirstOrDefaultAsync(
            u => u.Id == request.UserId && u.CompanyId == companyId && !u.IsDeleted && !u.IsLornelorSupport,
            cancellationToken);

        if (user is null)
        {
            return Result.Failure("User not found.");
        }

        // A Manager, Receptionist or Staff member can be switched by anyone with CanManageUsers.
        // An Admin can only be switched by a current Admin.
        if (!TeamRoles.Contains(user.Role) && !(user.Role == UserRole.Admin && _currentUser.CurrentRole == UserRole.Admin))
        {
            return Result.Failure("Only an Administrator can switch off another Administrator's sign-in.");
        }

        if (await TeamRoleRules.DenyTouchAsync(_context, _currentUser, companyId, user, cancellationToken) is { } notTheirs)
        {
            return Result.Failure(notTheirs);
        }

        // This returns before the save, the revocation and the audit, so a repeated request leaves
        // no audit entry.
        if (user.IsActive == request.IsActive)
        {
            // Already where it is asked to be: switched off twice, or
            // back on twice - nothing else to do, and nothing at stake.
            return Result.Success();
        }

        if (request.IsActive) { user.Activate(); } else { user.Deactivate(); }
        user.ModifiedBy = _currentUser.Username;
        // The flag is saved first, and tokens are revoked only after it is stored.
        await _context.SaveChangesAsync(_currentUser.UserId.ToString(), cancellationToken);

        // An account that is switched off is logged out everywhere: its
        // refresh tokens are revoked so the next quiet refresh fails and
        // every signed-in client ends up at the login screen. Turning it
        // on again does not revoke anything - there is nothing to revoke
        // after turning a switch.
        if (request.IsActive is false)
        {
            await RefreshTokenRevocation.RevokeAllForUserAsync(_context, user.Id, cancellationToken);
        }

        await _auditService.LogAsync(
            "UserManagement",
            nameof(ApplicationUser),
            user.Id,
            AuditAction.Update,
            $"User '{user.Username}' {(request.IsActive ? "allowed to sign in again" : "switched off")} by '{_currentUser.Username}'",
            cancellationToken: cancellationToken);

        return Result.Success();
    }
}
