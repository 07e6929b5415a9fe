using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Account;

/// <summary>
/// Adds a person to the group, or changes someone already in it, in ONE save: the login, the person, and who works
/// in which businesses, as one decision.
/// </summary>
public sealed class SaveAccountPersonCommandHandler : IRequestHandler<SaveAccountPersonCommand, Result<Guid>>
{
    private IApplicationDbContext _db;

    private ICurrentUserService _me;

    private IPasswordHasher _hasher;

    private IDeviceService _device;

    private IAuditService _audit;
    /// <summary>
    /// Optional: when it is absent or not set up, a new person can be saved without an email.
    /// </summary>
    private readonly ILornelorMailer? _mailer;

    public SaveAccountPersonCommandHandler(IApplicationDbContext db, ICurrentUserService me, IPasswordHasher hasher,
        IDeviceService device, IAuditService audit, ILornelorMailer? mailer = null)
    {
        _db = db;
        _me = me;
        _hasher = hasher;
        _device = device;
        _audit = audit;
        _mailer = mailer;
    }

    public async Task<Result<Guid>> Handle(SaveAccountPersonCommand request, CancellationToken ct)
    {
        // A NEW person signs in with their OWN email and password once mail is set up, so the email is required.
        if (!request.Id.HasValue && _mailer is { IsSetUp: true } && string.IsNullOrWhiteSpace(request.Email))
            return Result.Failure<Guid>("Type the person's email address: they sign in with it.");

        var manager = await AccountManager.ForAsync(_db, _me, ct);
        if (manager.IsFailure) return Result.Failure<Guid>(manager.Error);
        var m = manager.Value;

        var accountBusinesses = await _db.Companies.AsNoTracking()
            .Where(c => c.ClientId == m.ClientId).Select(c => c.Id).ToListAsync(ct);

        // The businesses, roles and custom roles are checked the same way as everywhere else.
        string? why = await CheckAccessAsync(_db, m, request.Access, ct);
        if (why != null) return Result.Failure<Guid>(why);

        // A new account's "until" day can't already have passed (counted by the Pakistan date).
        if (request.AccessUntil is { } untilDay && request.Id == null && untilDay.Date < ApplicationUser.PakistanDate(DateTime.UtcNow))
            return Result.Failure<Guid>("The \"until\" day has passed already. Choose a later day, or leave it empty.");

        // The login: the one typed when given; for someone already there, the one they have; otherwise made from
        // their email (the part before the '@').
        string username;
        // A typed login is trimmed and lowercased, so " Front.Desk " becomes "front.desk". This
        // lets the uniqueness check below match regardless of case.
        if (!string.IsNullOrWhiteSpace(request.Username))
            username = request.Username.Trim().ToLowerInvariant();
        else if (request.Id is { } kept)
            username = await _db.Users.Where(u => u.Id == kept).Select(u => u.Username).FirstOrDefaultAsync(ct) ?? "";
        else
            username = await Usernames.FromEmailAsync(_db, m.ClientId, Guid.Empty, request.Email ?? "", ct);

        // Merged and deleted logins don't count, and neither does the person being changed. For a
        // new person every other login in the group counts.
        if (await _db.Users.AnyAsync(u => u.ClientId == m.ClientId && u.Username == username
            && u.MergedIntoId == null && !u.IsDeleted && u.Id != request.Id, ct))
            return Result.Failure<Guid>($"There's already someone called '{username}' in this group.");

        ApplicationUser? user;
        List<BusinessAccess> theirs;

        if (request.Id is { } id)
        {
            // Only someone in this group, and never a support account.
            user = await _db.Users.FirstOrDefaultAsync(u => u.Id == id && u.ClientId == m.ClientId
                && u.MergedIntoId == null && !u.IsDeleted && !u.IsLornelorSupport, ct);
            if (user == null) return Result.Failure<Guid>("That person wasn't found.");

            // Two people can't end up with the same phone or email.
            var clash = await PersonContacts.ClashAsync(_db, m.ClientId, user.Id,
                request.Email, request.Mobile, user.Email, user.Mobile, ct);
            if (clash != null) return Result.Failure<Guid>(clash);

            // Someone who signs in with their own email (or is still invited) keeps it: only they can change it.
            if ((user.SignsInWithEmail || user.InvitePending) && PersonContacts.Email(request.Email) is { } ownEmail
                && ownEmail != PersonContacts.Email(user.Email))
                return Result.Failure<Guid>(OwnSignInMessage(user.FullName, "email"));

            // Tracked, because these rows are changed or removed below and written by the one
            // save.
            theirs = await _db.BusinessAccess.Where(a => a.UserId == id && !a.IsDeleted).ToListAsync(ct);

            // This runs before the rename and the profile changes, so a refused change touches
            // nothing.
            if (!m.CanChange(user, theirs))
                return Result.Failure<Guid>(user.IsOwner ? "Only an owner can change an owner."
                    : "This person also works in businesses you don't manage: ask the group's owner.");

            // The login is renamed only when a different one was chosen.
            if (user.Username != username) user.Rename(username);
        }
        else
        {
            // Only an owner may add someone with no business at all. The login's business then
            // falls back to the manager's current one, or else the group's first.
            if (request.Access.Count == 0 && !m.IsOwner) return Result.Failure<Guid>("Give the new person at least one of your businesses.");

            // The contacts are checked before anything is built, or a clash on one of them is caught only by the SAVE -
            // unexplained, and after a password was already hashed and thrown away.
            var clash = await PersonContacts.ClashAsync(_db, m.ClientId, null, request.Email, request.Mobile, null, null, ct);
            if (clash != null) return Result.Failure<Guid>(clash);

            // The businesses are already checked to be in THIS group, so the first one is too.
            var businessId = request.Access.FirstOrDefault()?.BusinessId ?? _me.CompanyId ?? accountBusinesses.First();

            // The role on the login is the first business's; what each business allows is in the rows below.
            user = new ApplicationUser(username, request.FullName, request.Email ?? "",
                request.Access.FirstOrDefault()?.Role ?? UserRole.Core,
                _hasher.HashPassword(request.Password), _device.DeviceId, businessId)
            { Id = Guid.NewGuid(), CreatedBy = _me.Username, ModifiedBy = _me.Username };

            user.JoinClient(m.ClientId);
            // The hashed password is only the first one: the person has to choose their own at
            // first sign-in.
            user.RequirePasswordChange();
            _db.Users.Add(user);
            theirs = new List<BusinessAccess>();
        }

        // For a change to someone who signs in with email (or is still invited), the stored email is kept. A blank email
        // in the request passes the check above and doesn't clear it. For everyone else, a blank
        // email is saved as "".
        user.UpdateProfile(request.FullName, request.Id != null && (user.SignsInWithEmail || user.InvitePending) ? user.Email : request.Email ?? "");
        user.SetProfileDetails(request.Mobile, request.Designation, request.Department, request.Cnic, user.ProfileImage);
        if (request.IsVisiting is { } v) user.SetKind(v, request.AccessUntil);   // blank = permanent, even on a change
        user.ModifiedBy = _me.Username;

        foreach (var input in request.Access)
        {
            // Duplicate businesses were rejected in CheckAccessAsync, so each input matches at
            // most one row.
            var row = theirs.FirstOrDefault(a => a.BusinessId == input.BusinessId);

            // The permissions are kept when the role is unchanged; a new role starts from its defaults.
            var defaults = UserPermissions.GetDefaultPermissions(input.Role);

            if (row == null)
            {
                row = new BusinessAccess(m.ClientId, user.Id, input.BusinessId, input.Role, input.ShopRoleId, defaults, _me.Username);
                _db.BusinessAccess.Add(row);
            }
            else if (row.Role != input.Role || row.ShopRoleId != input.ShopRoleId)
                row.SetRole(input.Role, input.ShopRoleId, row.Role == input.Role ? row.Permissions : defaults, _me.Username);

            // Limits are written on every save, whether or not they changed.
            row.SetPartyLimits(input.PartyLimitsJson, _me.Username);
            if (row.IsActive != input.IsActive) row.SetActive(input.IsActive, _me.Username);
        }

        // Businesses left out are removed, but only those this manager manages (or all, for an owner).
        foreach (var dropped in theirs.Where(a => !request.Access.Any(i => i.BusinessId == a.BusinessId)
            && (m.IsOwner || m.Manages.ContainsKey(a.BusinessId))))
        {
            // Rows are soft-deleted. The load above skips deleted rows, so giving the business
            // back later adds a fresh row with default permissions instead of reviving this one.
            dropped.IsDeleted = true;
            dropped.ModifiedBy = _me.Username;
        }

        // This is the only save, so every failure returned above leaves nothing changed, and the
        // audit entry below is written only after the save succeeds.
        await _db.SaveChangesAsync(ct);

        // The logged value holds the login, name, access and visiting details, never the password.
        await _audit.LogAsync("Account", "Person", user.Id,
            request.Id == null ? AuditAction.Create : AuditAction.Update,
            request.Id == null ? $"{user.Username} added to the group" : $"{user.Username} changed",
            newValue: new { user.Username, user.FullName, request.Access, user.IsVisiting, user.AccessUntil }, ct: ct);

        return Result.Success(user.Id);
    }

    // One wording for every screen that has to say this.
    public static string OwnSignInMessage(string fullName, string what) =>
        fullName + " signs in with their own email and password: only they can change their " + what + ' '
        + (what == "password" ? "(Forgot password on the sign-in screen)." : "(in My sign-in).");

    /// <summary>
    /// Whether these businesses and roles can be given by this manager. Returns what is wrong, or null when it
    /// is fine.
    /// </summary>
    internal static async Task<string?> CheckAccessAsync(IApplicationDbContext db, AccountManager m,
        IReadOnlyList<BusinessAccessInput> access, CancellationToken ct)
    {
        var ids = await db.Companies.AsNoTracking().Where(c => c.ClientId == m.ClientId).Select(c => c.Id).ToListAsync(ct);
        if (access.Any(a => !ids.Contains(a.BusinessId))) return "One of those businesses isn't in this group.";
        // Giving a business twice would make the matching of rows in Handle ambiguous, so it is
        // refused.
        if (access.GroupBy(a => a.BusinessId).Any(g => g.Count() > 1)) return "Each business can be given once.";
        foreach (var input in access)
            if (!m.CanGive(input.BusinessId, input.Role))
                return m.IsOwner ? "That role can't be given." : "You can only give roles below your own, in the businesses you manage.";
        // A CUSTOM role has to be this GROUP's own, not deleted and switched on.
        var roleIds = access.Where(a => a.ShopRoleId.HasValue).Select(a => a.ShopRoleId!.Value).Distinct().ToList();
        if (roleIds.Count > 0)
        {
            var real = await db.ShopRoles.AsNoTracking()
                .Where(r => roleIds.Contains(r.Id) && r.ClientId == m.ClientId && !r.IsDeleted && r.IsActive)
                .Select(r => r.Id).ToListAsync(ct);
            // One missing, foreign, deleted or switched-off custom role fails the whole request.
            if (roleIds.Except(real).Any()) return "One of those custom roles no longer exists or is switched off.";
        }
        return null;
    }
}
