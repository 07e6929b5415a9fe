using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Account;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth.Commands;

/// <summary>
/// <para>
/// Edits another person's <i>profile card</i>: given name, email, mobile,
/// designation and department, and alongside them their CNIC and their photo.
/// </para>
/// <para>
/// Account's team and the platform administration both go through this one
/// command, so a header edited in one place reads the same everywhere else.
/// </para>
/// </summary>
public sealed record UpdateUserProfileCommand(
    Guid UserId,
    string FullName,
    string Email,
    string? Mobile,
    string? Designation,
    string? Department,
    string? Cnic,
    string? ProfileImage) : IRequest<Result>
{
    /// <summary>
    /// The longest base64 photo we accept, in characters.
    /// </summary>
    /// <remarks>
    /// The column is nvarchar(max), so the database would take megabytes; but
    /// a long photo is costly to carry around, so the client downscales first
    /// and a raw multi-megabyte photo is refused. 200,000 characters is
    /// ~150 KB decoded.
    ///
    /// Public so the page checks the picture before it is even dropped, with
    /// the same number the handler enforces.
    /// </remarks>
    public const int MaxPhotoLength = 200_000;

    /// <summary>
    /// The longest side our own downscale leaves a photo, in pixels.
    /// </summary>
    /// <remarks>
    /// 256 covers a 64px avatar at 2x and a 128px one at 1x. One number on both
    /// ends means the bound and what a good photo uploads at cannot drift apart.
    /// </remarks>
    public const int PhotoLongestSide = 256;
}

/// <summary>
/// Checks run cheapest first. Permission, company, name and photo are all settled before any
/// database read, so a refused request never loads a user.
/// </summary>
public sealed class UpdateUserProfileCommandHandler(
    IApplicationDbContext context,
    ICurrentUserService currentUser,
    IAuditService auditService) : IRequestHandler<UpdateUserProfileCommand, Result>
{
    public async Task<Result> Handle(UpdateUserProfileCommand request, CancellationToken cancellationToken)
    {
        if (!currentUser.HasPermission("CanManageUsers"))
            return Result.Failure("You do not have permission to edit team members.");

        // A missing company and an empty Guid are refused alike, so no query below ever runs
        // without a company.
        if (currentUser.CompanyId is not { } companyId || companyId == Guid.Empty)
            return Result.Failure("Your session is not linked to a company.");

        if (string.IsNullOrWhiteSpace(request.FullName))
            return Result.Failure("A full name is needed.");

        // Refuse an over-long photo before touching the database — and say why,
        // rather than letting the bound surface as what reads as a crash. Nothing
        // is saved when this is what fails.
        if (request.ProfileImage is { } image
            && (!image.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
                || image.Length > UpdateUserProfileCommand.MaxPhotoLength))
        {
            // A null photo skips this check. A present one must be a data:image/ URI, matched
            // case-insensitively, of at most MaxPhotoLength characters.
            return Result.Failure(
                "That photo is too large or isn't a picture. Pick it again so LORNELOR can make it smaller.");
        }

        // Account's list is the team table (AccountTeam), so an Account edit
        // goes through its own update path.
        if (CurrentCompanyAccessor.ClientId.HasValue)
        {
            // Role rules here apply only when the edited person is found as a member of the
            // tenant's business.
            var edited = TenantScope.TryGetCompanyId(out var accountBusiness)
                ? await TeamRoleRules.MemberAsync(context, accountBusiness, request.UserId, cancellationToken)
                : null;

            if (edited is not null)
            {
                var denied = await TeamRoleRules.DenyTouchAsync(
                    context, currentUser, accountBusiness, edited, cancellationToken);

                if (denied is not null)
                    return Result.Failure(denied);
            }

            // The Account path ends here, and the company Users lookup below never runs for it.
            return await AccountTeam.UpdateDetailsAsync(
                context, currentUser, auditService, request.UserId,
                request.FullName, request.Email, request.Mobile, request.Designation, request.Department,
                request.Cnic, request.ProfileImage, cancellationToken);
        }

        // Scoped to the caller's company. Deleted and support accounts get the same "User not
        // found." as an unknown id.
        var user = await context.Users
            .FirstOrDefaultAsync(u => u.Id == request.UserId
                && u.CompanyId == companyId
                && !u.IsDeleted
                && !u.IsLornelorSupport,
                cancellationToken);

        if (user is null)
            return Result.Failure("User not found.");

        // Role rank: an Administrator's full profile (CNIC and photo included)
        // is only for an Administrator to change.
        if (user.Role == UserRole.SystemAdministrator && currentUser.CurrentRole != UserRole.SystemAdministrator)
            return Result.Failure("Only an Administrator can change an Administrator's details.");

        // The Administrator rank check above comes first, so a non-Administrator never reaches the
        // team rules for an Administrator.
        var accountEditDenied = await TeamRoleRules.DenyTouchAsync(
            context, currentUser, companyId, user, cancellationToken);

        if (accountEditDenied is not null)
            return Result.Failure(accountEditDenied);

        // The shared header first, then the profile details.
        user.UpdateProfile(request.FullName, request.Email ?? string.Empty);
        user.SetProfileDetails(request.Mobile, request.Designation, request.Department, request.Cnic, request.ProfileImage);

        user.ModifiedBy = currentUser.Username;

        // The save is attributed to the caller's id when known, else to their username.
        await context.SaveChangesAsync(currentUser.UserId?.ToString() ?? currentUser.Username, cancellationToken);

        // The audit entry is written only after the save succeeds. If saving throws, none is
        // recorded.
        await auditService.LogAsync(
            "UserManagement",
            nameof(Lornelor.Domain.Entities.ApplicationUser),
            user.Id,
            Lornelor.Domain.Enums.AuditAction.Update,
            $"Profile updated for user '{user.Username}' by '{currentUser.Username}'.",
            cancellationToken: cancellationToken);

        return Result.Success();
    }
}
