namespace Lornelor.Application.Features.Auth.Commands;

using System.Security.Cryptography;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common.Licensing;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Shared.Contracts;

public sealed partial class LoginCommandHandler : IRequestHandler<LoginCommand, Result<LoginResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IAuditService _auditService;
    private readonly IAuthGateway _authGateway;
    private readonly ILocalUserSyncService _localUserSync;
    private readonly ILocalCompanySyncService _localCompanySync;
    private readonly ILicenseAllowlistService _licenseAllowlist;
    private readonly ILogger<LoginCommandHandler> _logger;
    private readonly ICurrentUserService _currentUser;
    private readonly ILornelorMailer _mailer;

    public LoginCommandHandler(
        IApplicationDbContext context,
        IPasswordHasher passwordHasher,
        IAuditService auditService,
        IAuthGateway authGateway,
        ILocalUserSyncService localUserSync,
        ILocalCompanySyncService localCompanySync,
        ILicenseAllowlistService licenseAllowlist,
        ILogger<LoginCommandHandler> logger,
        // Both optional, so the handler can be built by hand without them.
        ICurrentUserService? currentUser = null,
        ILornelorMailer? mailer = null)
    {
        // Either may be null when left out, so _currentUser is read with ?. below; _mailer has no
        // null check in this file.
        _currentUser = currentUser!;
        _mailer = mailer!;
        _context = context;
        _passwordHasher = passwordHasher;
        _auditService = auditService;
        _authGateway = authGateway;
        _localUserSync = localUserSync;
        _localCompanySync = localCompanySync;
        _licenseAllowlist = licenseAllowlist;
        _logger = logger;
    }

    public const string WrongDetailsMessage = "The business code, username or password isn't right.";

    public const string MoreThanOneShopMessage =
        "This username is used in more than one business. Type your business code too.";

    public const string SupportCodeUsedMessage =
        "This LORNELOR Support code has been used or has run out. Get a new one in LORNELOR Admin › Shops.";

    public const string EmailWrongMessage = "The email or password isn't right.";

    public const string MoreThanOneEmailMessage =
        "This email is on more than one LORNELOR sign-in that isn't confirmed yet. " +
        "Use \"Sign in another way\" (business code and username) this time.";

    // Hash of a throwaway password, checked when no account has the email so that
    // path still verifies a password.
    private static string? _standInHash;

    public static string UseYourEmailMessage(string email) =>
        $"Sign in with your email address ({email}) and your password. Business codes and usernames are no longer used for your sign-in.";

    public async Task<Result<LoginResult>> Handle(
        LoginCommand request,
        CancellationToken cancellationToken)
    {
        // Self-hosted installs that know their tenant must be on the allowlist.
        var allowlist = await _licenseAllowlist.EnsureInstallationAllowedAsync(cancellationToken);
        // The allowlist check runs before both central and local sign-in, and its error is
        // returned unchanged.
        if (allowlist.IsFailure)
            return Result.Failure<LoginResult>(allowlist.Error);

        // Central auth mode: validate credentials against central server,
        // then ensure local records are synced for the user and company
        if (_authGateway.IsEnabled)
        {
            return await HandleRemoteLoginAsync(request, cancellationToken);
        }

        // Local mode: validate against local credential store
        return await HandleLocalLoginAsync(request, cancellationToken);
    }

    private async Task<Result<LoginResult>> HandleRemoteLoginAsync(
        LoginCommand request,
        CancellationToken cancellationToken)
    {
        // Online sign-in checks the password at the central server, so a fingerprint
        // unlock isn't accepted here.
        if (request.IsFingerprint)
            return Result.Failure<LoginResult>(
                "Fingerprint sign-in isn't available with online sign-in. Use your password.");

        // The username goes to the central server trimmed and lowercased.
        var normalizedUsername = request.Username.Trim().ToLowerInvariant();

        var remoteResult = await _authGateway.LoginAsync(
            normalizedUsername,
            request.Password,
            cancellationToken);

        if (remoteResult.IsFailure)
            return Result.Failure<LoginResult>(remoteResult.Error);

        var localCompany = await _localCompanySync.EnsureLocalCompanyAsync(
            remoteResult.Value.Company,
            remoteResult.Value.Username,
            cancellationToken);

        var localUser = await _localUserSync.EnsureLocalUserAsync(remoteResult.Value, cancellationToken);

        await _auditService.LogAsync(
            "Auth",
            nameof(ApplicationUser),
            entityId: localUser.Id,
            AuditAction.Login,
            $"User '{localUser.Username}' logged in via central auth for company '{localCompany.Name}'",
            cancellationToken: cancellationToken);

        _logger.LogInformation("User {Username} logged in via auth gateway for company {CompanyId}",
            localUser.Username, localCompany.Id);

        // Central sign-in fills only the user, time, password-change flag and company. Every other
        // field is null or false.
        return Result.Success(new LoginResult(
            localUser.Id,
            localUser.Username,
            localUser.FullName,
            localUser.Role,
            localUser.Permissions,
            DateTime.UtcNow,
            localUser.MustChangePassword,
            localCompany.Id,
            null,
            null,
            null,
            false,
            null,
            null,
            false,
            null,
            false,
            null,
            null));
    }

    /// <summary>Whether this device has been used to sign in as this person before.</summary>
    private async Task<bool> IsKnownDeviceAsync(Guid userId, CancellationToken cancellationToken)
    {
        var deviceId = _currentUser?.DeviceId;
        // A missing, blank or "unknown" device id never counts as a known device, even if sessions
        // were stored under it.
        if (string.IsNullOrWhiteSpace(deviceId) || deviceId == "unknown")
            return false;

        // A session in a joined group's business is held by the account linked to this person.
        return await _context.SignInSessions.AsNoTracking()
            .AnyAsync(s => s.DeviceId == deviceId && (s.UserId == userId
                || _context.Users.Any(u => u.Id == s.UserId && u.LinkedToId == userId)), cancellationToken);
    }

    /// <summary>
    /// The account an email address signs in. A confirmed email names the account directly;
    /// an unconfirmed one shared by several accounts is settled by the password. Returns the
    /// account id, or the message to fail with. When no password matches, every unlocked
    /// account with that email records a failed sign-in.
    /// </summary>
    private async Task<(Guid? UserId, string? Error)> FindByEmailAsync(
        LoginCommand request,
        CancellationToken ct)
    {
        // Input that doesn't normalise to an email gets the same message as a wrong password.
        var email = EmailAddresses.Normalize(request.Username);
        if (email == null)
            return (null, EmailWrongMessage);

        // A confirmed email is matched through EmailKey and skips deleted, merged and LORNELOR
        // Support accounts. The password isn't checked here.
        var confirmed = await _context.Users.AsNoTracking()
            .Where(u => u.EmailKey == email && !u.IsDeleted && u.MergedIntoId == null && !u.IsLornelorSupport)
            .Select(u => (Guid?)u.Id)
            .FirstOrDefaultAsync(ct);
        if (confirmed.HasValue)
            return (confirmed, null);

        // Without a password, several unconfirmed accounts can't be told apart, so fingerprint
        // sign-in only works with a confirmed email.
        if (request.IsFingerprint)
            return (null, EmailWrongMessage);

        var candidates = await _context.Users.AsNoTracking()
            .Where(u => u.Email == email
                        && u.EmailKey == null
                        && u.LinkedToId == null
                        && !u.IsDeleted
                        && u.MergedIntoId == null
                        && !u.IsLornelorSupport
                        && !u.InvitePending)
            .ToListAsync(ct);

        if (candidates.Count == 0)
        {
            _passwordHasher.VerifyPassword(
                _standInHash ??= _passwordHasher.HashPassword(Guid.NewGuid().ToString("N")),
                request.Password ?? "");
            _logger.LogWarning("Login attempt for an email nobody signs in with");
            return (null, EmailWrongMessage);
        }

        // A single unconfirmed account is returned without checking the password here.
        if (candidates.Count == 1)
            return (candidates[0].Id, null);

        // Locked accounts never count as a match, even if the password is right.
        var matching = candidates
            .Where(u => !u.IsLocked && _passwordHasher.VerifyPassword(u.PasswordHash, request.Password ?? ""))
            .Select(u => u.Id)
            .ToList();

        if (matching.Count == 1)
            return (matching[0], null);

        // Two or more unlocked accounts with this password give no single answer, so the user must
        // sign in another way.
        if (matching.Count > 1)
            return (null, MoreThanOneEmailMessage);

        // The candidates were read without tracking, so the unlocked ones are loaded again with
        // tracking. Otherwise RecordFailedLogin wouldn't be saved. Locked accounts record nothing
        // more.
        var ids = candidates.Where(u => !u.IsLocked).Select(u => u.Id).ToList();
        foreach (var account in await _context.Users.Where(u => ids.Contains(u.Id)).ToListAsync(ct))
            account.RecordFailedLogin();

        // One save covers the failed count on every account.
        await _context.SaveChangesAsync(ct);
        return (null, EmailWrongMessage);
    }

    /// <summary>
    /// The business most recently signed in to by any of these accounts, or else the first one.
    /// </summary>
    private async Task<Guid?> DefaultBusinessAsync(
        IReadOnlyList<(BusinessOption Option, ApplicationUser Account)> family,
        CancellationToken ct)
    {
        if (family.Count == 0) return null;

        // One person can show up under several businesses, so the ids are de-duplicated before the
        // query.
        var people = family.Select(f => f.Account.Id).Distinct().ToList();
        var ids = family.Select(f => f.Option.Id).ToList();
        // Only sessions for these people in these businesses count. The newest LastSeenUtc wins.
        var recent = await _context.SignInSessions.AsNoTracking()
            .Where(s => people.Contains(s.UserId) && ids.Contains(s.CompanyId))
            .OrderByDescending(s => s.LastSeenUtc)
            .Select(s => (Guid?)s.CompanyId)
            .FirstOrDefaultAsync(ct);
        // With no matching session, the list's own order decides through its first entry.
        return recent ?? family[0].Option.Id;
    }

    /// <summary>
    /// An account merged into this person within the merge grace period whose password is this one.
    /// </summary>
    private async Task<ApplicationUser?> MergedPasswordAsync(Guid personId, string password, CancellationToken ct)
    {
        // An empty password never matches a merged account, and no hashes are checked for it.
        if (string.IsNullOrEmpty(password))
            return null;

        // MergedOn must be strictly later than now minus the grace period. An account merged
        // exactly at that boundary is excluded.
        var since = DateTime.UtcNow - ApplicationUser.MergedPasswordGrace;
        var merged = await _context.Users
            .Where(u => u.MergedIntoId == personId && u.MergedOn != null && u.MergedOn > since)
            .ToListAsync(ct);
        // The first merged account whose hash verifies is returned. Several matches give no error.
        return merged.FirstOrDefault(u => _passwordHasher.VerifyPassword(u.PasswordHash, password));
    }
}

/// <param name="UserId">The user requesting logout (for audit)</param>
public record LogoutCommand(Guid UserId) : IRequest<Result>;

public sealed class LogoutCommandHandler : IRequestHandler<LogoutCommand, Result>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditService _auditService;
    private readonly ILogger<LogoutCommandHandler> _logger;

    public LogoutCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser,
        IAuditService auditService,
        ILogger<LogoutCommandHandler> logger)
    {
        _db = db;
        _currentUser = currentUser;
        _auditService = auditService;
        _logger = logger;
    }

    public async Task<Result> Handle(
        LogoutCommand request,
        CancellationToken cancellationToken)
    {
        // Only the refresh tokens for the current request's device are revoked, for the user id in
        // the command. Sessions on other devices keep theirs.
        await RefreshTokenRevocation.RevokeDeviceAsync(_db, request.UserId, _currentUser.DeviceId, cancellationToken);

        await _auditService.LogAsync(
            "Auth",
            nameof(ApplicationUser),
            entityId: request.UserId,
            AuditAction.Logout,
            "User signed out",
            cancellationToken: cancellationToken);

        _logger.LogInformation("User {UserId} logged out", request.UserId);

        return Result.Success();
    }
}
