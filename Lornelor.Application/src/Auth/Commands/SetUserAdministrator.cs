using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Account;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth.Commands;

/// <summary>
/// Makes a person an Administrator, or takes that away. Made an
/// Administrator, the person is taken off any counter. Turned off, they are
/// a Receptionist again.
/// </summary>
public sealed record SetUserAdministratorCommand(Guid UserId, bool IsAdministrator) : IRequest<Result>;

public sealed class SetUserAdministratorCommandHandler : IRequestHandler<SetUserAdministratorCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditService _audit;

    public SetUserAdministratorCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IAuditService audit)
    {
        _context = context;
        _currentUser = currentUser;
        _audit = audit;
    }

    public async Task<Result> Handle(SetUserAdministratorCommand request, CancellationToken cancellationToken)
    {
        // A counter (a PIN login): decided against the account's own
        // people, by its own rules.
        if (CurrentCompanyAccessor.ClientId is not null)
        {
            // On a counter none of the checks below apply. The role, self and company rules all
            // come from SetAdministratorHereAsync.
            return await AccountTeam.SetAdministratorHereAsync(
                _context, _currentUser, _audit, request.UserId, request.IsAdministrator, cancellationToken);
        }

        // This is decided by current role alone. CanManageUsers is not enough here.
        if (_currentUser.CurrentRole != UserRole.Admin)
        {
            return Result.Failure("Only an Administrator can make someone an Administrator.");
        }

        if (_currentUser.CompanyId is not { } companyId || companyId == Guid.Empty)
        {
            return Result.Failure("Your session is not linked to a company.");
        }

        // Only taking access away is blocked for yourself. A caller making themselves
        // Administrator is already Admin, so the request ends at the no-op check below.
        if (!request.IsAdministrator && _currentUser.UserId == request.UserId)
        {
            return Result.Failure("You can't take away your own Administrator access.");
        }

        var user = await _context.Users.FirstOrDefaultAsync(
            u => u.Id == request.UserId && u.CompanyId == companyId && !u.IsDeleted && !u.IsLornelorSupport,
            cancellationToken);

        if (user is null)
        {
            return Result.Failure("User not found.");
        }

        // Already where they are asked to be - nothing to change.
        if ((user.Role == UserRole.Admin) == request.IsAdministrator)
        {
            return Result.Success();
        }

        if (request.IsAdministrator)
        {
            // Administrators work whole - so they are not at any one
            // counter.
            user.AssignShopRole(null);
            user.ChangeRole(UserRole.Admin);
        }
        else
        {
            // Any demoted Administrator becomes a Receptionist, whatever role they held before
            // promotion.
            user.ChangeRole(UserRole.Receptionist);
        }
        user.ModifiedBy = _currentUser.Username;
        await _context.SaveChangesAsync(cancellationToken);

        await _audit.LogAsync(
            "Team", "User", user.Id, AuditAction.RoleChange,
            request.IsAdministrator ? $"{user.Username} made an Administrator" : $"{user.Username}: Administrator access taken away",
            cancellationToken: cancellationToken);

        return Result.Success();
    }
}
