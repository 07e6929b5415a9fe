using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Shared.Contracts;

namespace Lornelor.Application.Features.Auth.Commands;

public sealed partial class LoginCommandHandler
{
    /// <summary>
    /// Local sign-in, against this installation's own accounts. The account is found the two ways
    /// <see cref="PasswordReset"/> finds it: by a confirmed (or unconfirmed) email alone, or by the
    /// business code and username. Then, in order: the account must be usable (not switched off, not
    /// locked); the password (or LORNELOR support's one-time code, or a fingerprint on a known
    /// laptop) must be right — five wrong tries lock it for 15 minutes; a new computer may need the
    /// emailed sign-in code (<see cref="TwoStepSignIn"/>); and the person must be able to reach a
    /// business whose trial hasn't run out.
    /// </summary>
    private async Task<Result<LoginResult>> HandleLocalLoginAsync(
        LoginCommand request,
        CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        var typed = (request.Username ?? "").Trim();
        var byEmail = string.IsNullOrWhiteSpace(request.ShopCode) && EmailAddresses.LooksLikeEmail(typed);
        var wrongMessage = byEmail ? EmailWrongMessage : WrongDetailsMessage;

        // Nobody is signed in yet: the account is looked for under no business at all.
        using var anyBusiness = CurrentCompanyAccessor.Push(null, null);

        Guid userId;
        if (byEmail)
        {
            var (found, error) = await FindByEmailAsync(request, cancellationToken);
            if (found is not { } id)
                return Result.Failure<LoginResult>(error ?? EmailWrongMessage);
            userId = id;
        }
        else
        {
            var (found, error) = await FindByUsernameAsync(request, cancellationToken);
            if (found is not { } id)
                return Result.Failure<LoginResult>(error ?? WrongDetailsMessage);
            userId = id;
        }

        var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);
        if (user is null)
            return Result.Failure<LoginResult>(wrongMessage);

        // Someone whose email is confirmed signs in with it, not with a business code and username.
        if (!byEmail && user.SignsInWithEmail && !user.IsLornelorSupport)
            return Result.Failure<LoginResult>(UseYourEmailMessage(user.Email));

        if (user.InvitePending)
            return Result.Failure<LoginResult>(
                "Your invitation is waiting: accept it with the code in the invitation email first.");
        if (!user.IsActive)
            return Result.Failure<LoginResult>(
                "This sign-in is switched off. Ask your business's administrator to switch it on again.");
        if (user.IsLocked)
            return Result.Failure<LoginResult>("Too many wrong passwords. Try again in 15 minutes.");

        var deviceId = _currentUser?.DeviceId;
        var knownDevice = !string.IsNullOrWhiteSpace(deviceId) && deviceId != "unknown";

        if (request.IsFingerprint)
        {
            if (!await FingerprintSignIn.IsAllowedForAsync(_context, user, cancellationToken))
                return Result.Failure<LoginResult>(FingerprintSignIn.NotAllowedMessage);
            if (!knownDevice)
                return Result.Failure<LoginResult>("Fingerprint sign-in works only on your own laptop. Use your password.");
            if (!KnownDeviceTries.Allows(user.Id, deviceId!, now))
                return Result.Failure<LoginResult>(
                    "Fingerprint sign-in is paused on this laptop after too many tries. Use your password.");
            if (!FingerprintSignIn.Matches(user, request.FingerprintKeyId!, request.FingerprintChallenge ?? "",
                    request.FingerprintProof!, now))
            {
                KnownDeviceTries.Failed(user.Id, deviceId!, now);
                await _auditService.LogAsync("Auth", nameof(ApplicationUser), user.Id, AuditAction.Other,
                    $"Fingerprint sign-in refused for '{user.Username}'", cancellationToken: cancellationToken);
                return Result.Failure<LoginResult>("Fingerprint sign-in didn't work. Use your password.");
            }
        }
        else if (user.IsLornelorSupport)
        {
            // LORNELOR support's account signs in once with the code it was opened with.
            if (!user.SupportCodeWorks(now))
                return Result.Failure<LoginResult>(SupportCodeUsedMessage);
            if (!_passwordHasher.VerifyPassword(user.PasswordHash, (request.Password ?? "").Trim()))
                return await WrongPasswordAsync(user, wrongMessage, cancellationToken);
            user.UseSupportCode();
        }
        else if (!_passwordHasher.VerifyPassword(user.PasswordHash, request.Password ?? ""))
        {
            // An account merged into this one keeps its password for a while: the first sign-in
            // with it makes it this account's password.
            var merged = await MergedPasswordAsync(user.Id, request.Password ?? "", cancellationToken);
            if (merged is null)
                return await WrongPasswordAsync(user, wrongMessage, cancellationToken);
            user.ChangePassword(merged.PasswordHash);
            merged.UseMergedPassword();
        }

        // The right password opens a laptop that too many fingerprint tries had paused.
        if (!request.IsFingerprint && knownDevice)
            KnownDeviceTries.Succeeded(user.Id, deviceId!);

        // A computer this person hasn't signed in on needs the emailed code too, where it's on.
        if (_mailer is not null && await TwoStepSignIn.AppliesToAsync(_context, user, cancellationToken)
            && !await IsKnownDeviceAsync(user.Id, cancellationToken))
        {
            var codeProblem = await TwoStepSignIn.CheckAsync(
                _context, user, request.SignInCode ?? "", _passwordHasher, _mailer, _auditService, cancellationToken);
            if (codeProblem is not null)
                return Result.Failure<LoginResult>(codeProblem);
        }

        // The businesses this person may work in: with a confirmed email, every account of theirs.
        var family = user.SignsInWithEmail
            ? await EmailFamily.BusinessesAsync(_context, user, cancellationToken)
            : (await AccountAccess.BusinessesAsync(_context, user, cancellationToken))
                .Select(b => (Business: b, Account: user)).ToList();
        if (family.Count == 0)
        {
            await _context.SaveChangesAsync(cancellationToken);
            return Result.Failure<LoginResult>(user.ClientId is not null && user.AccessEnded(now) && user.AccessUntil is { } lastDay
                ? AccountAccess.AccessEndedMessage(lastDay)
                : AccountAccess.NoBusinessMessage);
        }

        (BusinessOption Business, ApplicationUser Account) chosen;
        if (request.BusinessId is { } wanted)
        {
            var match = family.FirstOrDefault(f => f.Business.Id == wanted);
            if (match.Account is null)
                return Result.Failure<LoginResult>(AccountAccess.NotThisBusinessMessage);
            chosen = match;
        }
        else
        {
            var preferred = await DefaultBusinessAsync(family, cancellationToken);
            chosen = family.FirstOrDefault(f => f.Business.Id == preferred);
            if (chosen.Account is null) chosen = family[0];
        }

        var account = chosen.Account.Id == user.Id
            ? user
            : await _context.Users.FirstAsync(u => u.Id == chosen.Account.Id, cancellationToken);
        var access = await AccountAccess.InBusinessAsync(_context, account, chosen.Business.Id, cancellationToken);
        if (access is null)
            return Result.Failure<LoginResult>(AccountAccess.NotThisBusinessMessage);

        var company = await _context.Companies.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == chosen.Business.Id && !c.IsDeleted, cancellationToken);
        if (company is null)
            return Result.Failure<LoginResult>(AccountAccess.NotThisBusinessMessage);

        // A business on a free trial that has ended, with no licence key, can't be opened.
        var today = ApplicationUser.PakistanDate(now);
        if (company.TrialOver(today))
            return Result.Failure<LoginResult>(company.TrialEndedMessage);

        var accountCode = account.ClientId is { } clientId
            ? await _context.Clients.AsNoTracking().Where(c => c.Id == clientId).Select(c => c.Code).FirstOrDefaultAsync(cancellationToken)
            : null;

        user.RecordSuccessfulLogin();
        if (!ReferenceEquals(account, user)) account.RecordSuccessfulLogin();
        _context.SignInSessions.Add(new SignInSession(company.Id, account.Id,
            knownDevice ? deviceId! : "unknown", company.LicenseKey, now));
        await _context.SaveChangesAsync(cancellationToken);

        using (CurrentCompanyAccessor.Push(company.Id, account.ClientId))
        {
            await _auditService.LogAsync("Auth", nameof(ApplicationUser), account.Id, AuditAction.Login,
                $"User '{account.Username}' signed in to '{company.Name}'"
                + (request.IsFingerprint ? " with a fingerprint" : ""),
                cancellationToken: cancellationToken);
        }
        _logger.LogInformation("User {Username} signed in locally to company {CompanyId}", account.Username, company.Id);

        var notice = company.TrialEndsOn is { } trialEnds && string.IsNullOrEmpty(company.LicenseKey)
            ? $"Free trial: {Math.Max(0, (trialEnds.Date - today).Days)} days left (until {trialEnds:dd MMM yyyy})."
            : null;

        return Result.Success(new LoginResult(
            account.Id,
            account.Username,
            account.FullName,
            access.Role,
            await TeamRoleRules.PermissionsAsync(_context, company.Id, access, cancellationToken),
            now,
            account.MustChangePassword,
            company.Id,
            notice,
            company.Code,
            family.Select(f => f.Business).ToList(),
            request.BusinessId is null && family.Count > 1,
            accountCode,
            company.Name,
            account.IsOwner,
            account.ClientId,
            false,
            string.IsNullOrWhiteSpace(account.Email) ? null : account.Email,
            null));
    }

    /// <summary>
    /// The account a business code and username sign in: the code, when given, names the business;
    /// without it, the username must be used in one business only.
    /// </summary>
    private async Task<(Guid? UserId, string? Error)> FindByUsernameAsync(LoginCommand request, CancellationToken ct)
    {
        var name = (request.Username ?? "").Trim().ToLowerInvariant();
        if (name.Length == 0)
            return (null, WrongDetailsMessage);

        Guid? shopId = null;
        if (!string.IsNullOrWhiteSpace(request.ShopCode))
        {
            var code = ShopCodes.Normalize(request.ShopCode);
            shopId = await _context.Companies.AsNoTracking()
                .Where(c => c.Code == code && !c.IsDeleted)
                .Select(c => (Guid?)c.Id)
                .FirstOrDefaultAsync(ct);
            if (shopId is null)
            {
                StandInCheck(request.Password);
                return (null, WrongDetailsMessage);
            }
        }

        var matches = await _context.Users.AsNoTracking()
            .Where(u => u.Username == name && !u.IsDeleted && u.MergedIntoId == null
                        && (shopId == null || u.CompanyId == shopId))
            .Select(u => u.Id)
            .Take(2)
            .ToListAsync(ct);

        if (matches.Count == 0)
        {
            StandInCheck(request.Password);
            return (null, WrongDetailsMessage);
        }
        return matches.Count == 1 ? (matches[0], null) : (null, MoreThanOneShopMessage);
    }

    /// <summary>A password is still checked when there is no account, so both answers take as long.</summary>
    private void StandInCheck(string? password) =>
        _passwordHasher.VerifyPassword(
            _standInHash ??= _passwordHasher.HashPassword(Guid.NewGuid().ToString("N")), password ?? "");

    /// <summary>Counts a wrong password (the fifth locks the account) and says so.</summary>
    private async Task<Result<LoginResult>> WrongPasswordAsync(ApplicationUser user, string message, CancellationToken ct)
    {
        user.RecordFailedLogin();
        await _context.SaveChangesAsync(ct);
        using (CurrentCompanyAccessor.Push(user.CompanyId, user.ClientId))
        {
            await _auditService.LogAsync("Auth", nameof(ApplicationUser), user.Id, AuditAction.Other,
                $"Wrong password for '{user.Username}'" + (user.IsLocked ? " (locked for 15 minutes)" : ""),
                cancellationToken: ct);
        }
        return Result.Failure<LoginResult>(user.IsLocked
            ? "Too many wrong passwords. Try again in 15 minutes."
            : message);
    }
}
