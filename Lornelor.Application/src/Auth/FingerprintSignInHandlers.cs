using MediatR;
using Microsoft.EntityFrameworkCore;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Auth;

/// <summary>
/// The desktop's side of the Windows Hello sign-in: which laptops a person has it on, and turning
/// it on or off. The desktop signs a fresh challenge with a Hello key; these handlers check that
/// signature and remember the key's identity and which computer holds it.
/// </summary>
public sealed class FingerprintSignInHandlers :
    IRequestHandler<GetFingerprintLaptopsQuery, Result<IReadOnlyList<FingerprintLaptopDto>>>,
    IRequestHandler<EnableFingerprintSignInCommand, Result>,
    IRequestHandler<DisableFingerprintSignInCommand, Result>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditService _audit;
    private readonly IPasswordHasher _passwords;

    public FingerprintSignInHandlers(IApplicationDbContext context, ICurrentUserService currentUser, IAuditService audit, IPasswordHasher passwords)
    {
        _context = context;
        _currentUser = currentUser;
        _audit = audit;
        _passwords = passwords;
    }

    /// <summary>
    /// Returns null both when nobody is signed in and when the account is soft-deleted; callers
    /// treat either as not signed in.
    /// </summary>
    private async Task<ApplicationUser?> CurrentUserAsync(CancellationToken cancellationToken)
    {
        if (_currentUser.UserId is not Guid id)
            return null;

        return await _context.Users.FirstOrDefaultAsync(u => u.Id == id && !u.IsDeleted, cancellationToken);
    }

    // No id, or the caller's own: their own account. Anyone else's needs the right to manage users.
    private async Task<(ApplicationUser? User, string? Blocked)> TargetAsync(Guid? userId, CancellationToken cancellationToken)
    {
        // Passing your own id takes this branch too, so changing your own sign-in never needs
        // CanManageUsers.
        if (userId is null || userId == _currentUser.UserId)
        {
            var self = await CurrentUserAsync(cancellationToken);
            return self is null ? (null, "Sign in first.") : (self, null);
        }

        // The permission check runs before the lookup, so only permitted callers can tell whether
        // an id exists.
        var denied = PermissionGuard.Deny(_currentUser, "CanManageUsers", "change another user's fingerprint sign-in");
        if (denied is not null)
            return (null, denied);

        var target = await _context.Users.FirstOrDefaultAsync(u => u.Id == userId && !u.IsDeleted, cancellationToken);
        return target is null ? (null, "User not found.") : (target, null);
    }

    public async Task<Result<IReadOnlyList<FingerprintLaptopDto>>> Handle(GetFingerprintLaptopsQuery request, CancellationToken cancellationToken)
    {
        var (user, blocked) = await TargetAsync(request.UserId, cancellationToken);
        // TargetAsync always pairs a null user with a message, so blocked is set here.
        if (user is null)
            return Result.Failure<IReadOnlyList<FingerprintLaptopDto>>(blocked!);

        return Result.Success<IReadOnlyList<FingerprintLaptopDto>>(user.ListFingerprintKeys()
            .Select(k => new FingerprintLaptopDto(k.KeyId, k.ComputerName, k.AddedUtc)).ToList());
    }

    public async Task<Result> Handle(EnableFingerprintSignInCommand request, CancellationToken cancellationToken)
    {
        var (user, blocked) = await TargetAsync(request.UserId, cancellationToken);
        if (user is null)
            return Result.Failure(blocked!);

        // The role check comes before the password check, so a refused role never records a failed
        // login.
        if (!await FingerprintSignIn.IsAllowedForAsync(_context, user, cancellationToken))
            return Result.Failure("Fingerprint sign-in is for administrators and managers.");

        // Hello alone must not be able to arm it: arming requires the account's password. A miss
        // counts as a failed login, the same rule as login, so it can't be ground out either.
        if (user.IsLocked)
            return Result.Failure("Too many wrong passwords. Try again in 15 minutes.");
        if (string.IsNullOrEmpty(request.Password) || !_passwords.VerifyPassword(user.PasswordHash, request.Password))
        {
            user.RecordFailedLogin();
            // The failure path returns early, so without this save the failed-login count would be
            // lost.
            await _context.SaveChangesAsync(cancellationToken);
            // For someone else's account, the password checked and the failed login recorded are
            // that person's.
            var ownAccount = user.Id == _currentUser.UserId;
            return Result.Failure(ownAccount
                ? "Your password isn't right."
                : $"That isn't {user.FullName}'s password. They type their own LORNELOR password to turn this on.");
        }

        // Their key: the id and which machine they're setting it up on. The desktop signed a
        // fresh challenge to prove it holds the key.
        var keyId = request.KeyId?.Trim() ?? string.Empty;
        // A blank key id or public key fails before Verify runs. The signature is judged against
        // the current UTC time.
        if (keyId.Length == 0 || string.IsNullOrWhiteSpace(request.PublicKey)
            || !FingerprintSignIn.Verify(request.PublicKey.Trim(), keyId, request.Challenge ?? string.Empty, request.Signature ?? string.Empty, DateTime.UtcNow))
            return Result.Failure("Windows Hello didn't confirm. Try again.");

        // The key is stored as "pk:" plus the same trimmed text that Verify accepted.
        user.AddFingerprintKey(keyId, "pk:" + request.PublicKey.Trim(), request.ComputerName);
        await _context.SaveChangesAsync(cancellationToken);

        await _audit.LogAsync("Auth", nameof(ApplicationUser), user.Id, AuditAction.Update,
            $"Fingerprint sign-in turned on for '{user.Username}' on {request.ComputerName}", null, null, cancellationToken);
        return Result.Success();
    }

    public async Task<Result> Handle(DisableFingerprintSignInCommand request, CancellationToken cancellationToken)
    {
        var (user, blocked) = await TargetAsync(request.UserId, cancellationToken);
        if (user is null)
            return Result.Failure(blocked!);

        // Turn off one laptop, keyed by the key's id — not the machine's name, so a renamed
        // machine still finds its own. Idempotent; the rest keep working.
        var key = user.ListFingerprintKeys().FirstOrDefault(k => k.KeyId == request.KeyId);
        // An unknown key id returns success with no save and no audit entry.
        if (key is null)
            return Result.Success();

        // key was read before removal so the audit line can still name its computer.
        user.RemoveFingerprintKey(request.KeyId);
        await _context.SaveChangesAsync(cancellationToken);

        await _audit.LogAsync("Auth", nameof(ApplicationUser), user.Id, AuditAction.Update,
            $"Fingerprint sign-in turned off for '{user.Username}' on {key.ComputerName}", null, null, cancellationToken);
        return Result.Success();
    }
}
