using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth.Commands;

/// <para>
/// How Create User works.
/// </para>
/// <list type="bullet">
/// <item>
/// <description>
/// Your shop admin adds a team member. They can hand out ONLY Manager, Salesman or Cashier.
/// </description>
/// </item>
/// <item>
/// <description>
/// Administrators are created at signup, not here.
/// </description>
/// </item>
/// </list>
public sealed class CreateUserCommandHandler : IRequestHandler<CreateUserCommand, Result<Guid>>
{
    /// <summary>The roles the shop itself is allowed to hand out.</summary>
    static readonly HashSet<UserRole> TeamRoles =
        [UserRole.Manager, UserRole.Salesman, UserRole.Cashier];

    /// <summary>
    /// Null when no mailer is registered. The email check at the top of Handle then treats the
    /// email as optional.
    /// </summary>
    readonly IApplicationDbContext _context;
    readonly IPasswordHasher _passwordHasher;
    readonly ICurrentUserService _currentUser;
    readonly IDeviceService _deviceService;
    readonly IAuditService _auditService;
    readonly ILornelorMailer _mailer;

    public CreateUserCommandHandler(
        IApplicationDbContext context,
        IPasswordHasher passwordHasher,
        ICurrentUserService currentUser,
        IDeviceService deviceService,
        IAuditService auditService,
        ILornelorMailer mailer = null)
    {
        _mailer = mailer;
        _context = context;
        _passwordHasher = passwordHasher;
        _currentUser = currentUser;
        _deviceService = deviceService;
        _auditService = auditService;
    }

    public async Task<Result<Guid>> Handle(
        CreateUserCommand request,
        CancellationToken cancellationToken)
    {
        // A team member signs in with their EMAIL. When the username is left empty
        // it is derived from the email.
        //
        // The email is only required when mail is set up. Without it, the email stays
        // optional and the admin sets the team member's starting password themselves.
        if (_mailer is { IsSetUp: true } && string.IsNullOrWhiteSpace(request.Email))
        {
            return Result.Failure<Guid>(
                "Type the person's email address: they sign in with it.");
        }

        // A GROUP owner has one login for their whole group, so their team is not
        // created in one shop.
        if (Lornelor.Application.Common.CurrentCompanyAccessor.ClientId is not null)
        {
            // This returns before the permission, company and role checks below, so none of them
            // run on this path.
            return await Features.Account.AccountTeam.CreateAsync(
                _context, _currentUser, _passwordHasher, _deviceService, _auditService,
                request.Username, request.FullName, request.Email, request.Password,
                request.Role, cancellationToken);
        }

        if (!_currentUser.HasPermission("CanManageUsers"))
        {
            return Result.Failure<Guid>("You do not have permission to create users.");
        }

        // A missing company id and Guid.Empty both stop here, so every user created below belongs
        // to a real company.
        if (_currentUser.CompanyId is not { } companyId || companyId == Guid.Empty)
        {
            return Result.Failure<Guid>("Your session is not linked to a company.");
        }

        // Administrator, or any role outside TeamRoles, is refused even for a caller who holds
        // CanManageUsers.
        if (!TeamRoles.Contains(request.Role))
        {
            return Result.Failure<Guid>(
                "Team members can only be Manager, Salesman, or Cashier. "
                + "Administrators are created at signup.");
        }

        // The login name: the one the person typed, or, for a team member being added
        // by EMAIL, one derived from it. ONE rule, Usernames.FromEmailAsync, so it is
        // the same shape and the same unique index catches a clash either way.
        var normalizedUsername = string.IsNullOrWhiteSpace(request.Username)
            ? await Usernames.FromEmailAsync(_context, null, companyId, request.Email, cancellationToken)
            : request.Username.Trim().ToLowerInvariant();

        // A clean message instead of the database's unique index error.
        if (await _context.Users.AnyAsync(
                u => u.CompanyId == companyId && u.Username == normalizedUsername && !u.IsDeleted,
                cancellationToken))
        {
            return Result.Failure<Guid>(
                $"A user with username '{request.Username}' already exists in your company.");
        }

        var passwordHash = _passwordHasher.HashPassword(request.Password);

        // A null email is stored as an empty string. That can only happen when mail is not set up,
        // because the first check in Handle rejects a blank email otherwise.
        var user = new ApplicationUser(
            normalizedUsername,
            request.FullName,
            request.Email ?? string.Empty,
            request.Role,
            passwordHash,
            _deviceService.DeviceId,
            companyId)
        {
            CreatedBy = _currentUser.Username,
            ModifiedBy = _currentUser.Username
        };
        // They choose their own on first sign-in.
        user.RequirePasswordChange();

        _context.Users.Add(user);
        // The audit entry is written only after this save succeeds. If LogAsync then fails, the
        // user stays saved with no audit row.
        await _context.SaveChangesAsync(_currentUser.UserId.ToString(), cancellationToken);

        await _auditService.LogAsync(
            module: "UserManagement",
            tableName: "ApplicationUser",
            recordId: user.Id,
            action: AuditAction.Create,
            reason: $"User '{user.Username}' created with role '{user.Role}' for company {companyId}",
            oldValue: null,
            newValue: new { user.Username, user.FullName, user.Email, user.Role, CompanyId = companyId },
            cancellationToken: cancellationToken);

        return Result.Success(user.Id);
    }
}
