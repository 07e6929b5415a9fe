/*
 * Validates and carries out a request to set a new password for another user. When a client id is
 * present, the handler runs one ownership check through TeamRoleRules and hands the reset to
 * AccountTeam.ResetPasswordAsync. Otherwise it checks, in order, the CanManageUsers permission,
 * the session's company, that the target is not the caller, that the target is in the same
 * company, the role rule and DenyTouchAsync, and that the target is active. Only then does it
 * change the hash, save, revoke refresh tokens and write an audit entry.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Account;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth.Commands;

/// <summary>
/// Rules on top of LornelorPassword: at least one uppercase letter and one digit. The confirmation
/// must match exactly.
/// </summary>
public sealed class ResetUserPasswordCommandValidator : AbstractValidator<ResetUserPasswordCommand>
{
    public ResetUserPasswordCommandValidator()
    {
        RuleFor(x => x.UserId).NotEmpty().WithMessage("User is required.");

        // Each Matches is a regex search anywhere in the string, chained after LornelorPassword;
        // for example, "secret12" fails the uppercase rule.
        RuleFor(x => x.NewPassword)
            .LornelorPassword()
            .Matches("[A-Z]").WithMessage("Password must contain at least one uppercase letter.")
            .Matches("[0-9]").WithMessage("Password must contain at least one digit.");

        // The confirmation must equal NewPassword string for string, so "Abc12345" against
        // "abc12345" fails.
        RuleFor(x => x.ConfirmNewPassword)
            .Equal(x => x.NewPassword).WithMessage("Passwords do not match.");
    }
}

public sealed class ResetUserPasswordCommandHandler : IRequestHandler<ResetUserPasswordCommand, Result>
{
    /// <summary>
    /// Any holder of CanManageUsers may reset users with these roles; an Admin target also needs an
    /// Admin caller.
    /// </summary>
    private static readonly HashSet<UserRole> TeamRoles =
        new() { UserRole.Manager, UserRole.Receptionist, UserRole.Staff };

    private readonly IApplicationDbContext _context;
    private readonly IPasswordHasher _passwordHasher;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditService _auditService;

    public ResetUserPasswordCommandHandler(
        IApplicationDbContext context,
        IPasswordHasher passwordHasher,
        ICurrentUserService currentUser,
        IAuditService auditService)
    {
        _context = context;
        _passwordHasher = passwordHasher;
        _currentUser = currentUser;
        _auditService = auditService;
    }

    public async Task<Result> Handle(ResetUserPasswordCommand request, CancellationToken cancellationToken)
    {
        // A present client id sends the request down the account path, and none of the checks
        // below run for it.
        if (CurrentCompanyAccessor.ClientId is not null)
        {
            // This refuses only when all three steps succeed: a company id is found, the user is a
            // member, and DenyTouchAsync returns a message. If any step yields nothing, control
            // falls through to AccountTeam.
            if (TenantScope.TryGetCompanyId(out var accountBusiness)
                && await TeamRoleRules.MemberAsync(_context, accountBusiness, request.UserId, cancellationToken)
                    is { } accountMember
                && await TeamRoleRules.DenyTouchAsync(_context, _currentUser, accountBusiness, accountMember, cancellationToken)
                    is { } accountNotTheirs)
            {
                return Result.Failure(accountNotTheirs);
            }
            return await AccountTeam.ResetPasswordAsync(
                _context, _currentUser, _passwordHasher, _auditService,
                request.UserId, request.NewPassword, request.RequireChangeOnNextLogin, cancellationToken);
        }

        if (!_currentUser.HasPermission("CanManageUsers"))
        {
            return Result.Failure("You do not have permission to reset user passwords.");
        }

        // A missing company id and Guid.Empty are both refused.
        if (_currentUser.CompanyId is not { } companyId || companyId == Guid.Empty)
        {
            return Result.Failure("Your session is not linked to a company.");
        }

        // Changing your own password is Change Password, not this.
        if (_currentUser.UserId is { } ownId && ownId == request.UserId)
        {
            return Result.Failure("Use Change Password to update your own password.");
        }

        // The query is scoped to the caller's company and skips deleted and support users, so
        // those users get the same "User not found." as ids that do not exist.
        var user = await _context.Users.FirstOrDefaultAsync(
            u => u.Id == request.UserId && u.CompanyId == companyId && !u.IsDeleted && !u.IsLornelorSupport,
            cancellationToken);

        if (user is null)
        {
            return Result.Failure("User not found.");
        }

        // A Staff target passes. An Admin target with a Manager caller is refused, and with an
        // Admin caller it passes. Any other role outside TeamRoles is refused as well.
        if (!TeamRoles.Contains(user.Role) && !(user.Role == UserRole.Admin && _currentUser.CurrentRole == UserRole.Admin))
        {
            return Result.Failure("Only an Administrator can reset another Administrator's password.");
        }

        if (await TeamRoleRules.DenyTouchAsync(_context, _currentUser, companyId, user, cancellationToken) is { } notTheirs)
        {
            return Result.Failure(notTheirs);
        }

        if (!user.IsActive)
        {
            return Result.Failure("Cannot reset password for an inactive user.");
        }

        var newHash = _passwordHasher.HashPassword(request.NewPassword);
        // The new hash replaces the old one on the entity, and the save below persists it.
        user.ChangePassword(newHash);
        // The fingerprint keys belonged with the old password, so they
        // are cleared along with it.
        user.ClearFingerprintKeys();
        if (request.RequireChangeOnNextLogin)
        {
            user.RequirePasswordChange();
        }
        user.ModifiedBy = _currentUser.Username;
        // The save stores the hash, the cleared keys and the change-required flag together, before
        // any refresh token is revoked.
        await _context.SaveChangesAsync(_currentUser.UserId.ToString(), cancellationToken);

        // Their old password is gone for good - so every signed-in
        // browser session that still holds a refresh token on their
        // account ends here too, not just the ones that happen to be
        // idle. Without this, changing a password doesn't actually
        // sign the account out everywhere; the old tokens would keep
        // refreshing right through the new password.
        await RefreshTokenRevocation.RevokeAllForUserAsync(_context, user.Id, cancellationToken);

        // The audit text adds " (must change on next login)" only when that flag was requested.
        await _auditService.LogAsync(
            "UserManagement",
            nameof(Domain.Entities.ApplicationUser),
            user.Id,
            AuditAction.Update,
            $"Password reset for user '{user.Username}' by '{_currentUser.Username}'" +
            (request.RequireChangeOnNextLogin ? " (must change on next login)" : string.Empty),
            cancellationToken: cancellationToken);

        return Result.Success();
    }
}
