using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common.Licensing;
using Lornelor.Application.Features.Auth;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Domain.Entities;
using Lornelor.Infrastructure.Services;
using Lornelor.Shared.Contracts;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Api;

/// <summary>Sign-in sessions: opened after a successful LoginCommand, renewed with a refresh token,
/// moved to another business, ended at sign-out; and the caller filled in from an access token.</summary>
public static class Sessions
{
    /// <summary>Opens a SignInSession and its refresh token for a successful sign-in and answers the tokens.</summary>
    public static async Task<TokenResponse> OpenAsync(IServiceProvider services, LoginResult login, CancellationToken ct)
    {
        var db = services.GetRequiredService<IApplicationDbContext>();
        var device = services.GetRequiredService<IDeviceService>();
        var licenseKey = services.GetService<Lornelor.Application.Common.Licensing.IAppLicenseSettings>()?.LicenseKey;
        // Local sign-in records its session itself; the tokens attach to that row, else to a new one.
        var since = DateTime.UtcNow.AddMinutes(-1);
        var session = await db.SignInSessions.IgnoreQueryFilters()
            .Where(s => s.UserId == login.UserId && s.CompanyId == login.CompanyId && s.EndedUtc == null
                        && s.RefreshId == null && s.StartedUtc >= since)
            .OrderByDescending(s => s.StartedUtc).FirstOrDefaultAsync(ct);
        if (session is null)
        {
            session = new SignInSession(login.CompanyId, login.UserId, device.DeviceId, licenseKey, DateTime.UtcNow);
            db.SignInSessions.Add(session);
        }
        session.NameDevice(device.DeviceName);
        return await IssueAsync(services, session, login.Username, login.FullName, (int)login.Role, login.Permissions,
            login.MustChangePassword, login, ct);
    }

    static async Task<TokenResponse> IssueAsync(IServiceProvider services, SignInSession session, string username,
        string fullName, int role, string permissions, bool mustChangePassword, LoginResult? login, CancellationToken ct)
    {
        var db = services.GetRequiredService<IApplicationDbContext>();
        var tokens = services.GetRequiredService<TokenService>();
        var now = DateTime.UtcNow;
        var refresh = TokenService.NewRefreshToken();
        var row = new RefreshToken
        {
            UserId = session.UserId, CompanyId = session.CompanyId, DeviceId = session.DeviceId,
            TokenHash = TokenService.Hash(refresh), ExpiresAtUtc = now + tokens.RefreshLifetime,
        };
        db.RefreshTokens.Add(row);
        session.Rotate(row.Id.ToString(), freshSignIn: login is not null);
        await db.SaveChangesAsync(ct);
        var expires = now + tokens.AccessLifetime;
        var access = tokens.Issue(new TokenService.Claims(session.Id, session.UserId, session.CompanyId, expires));
        return new TokenResponse(access, expires, session.UserId, username, fullName, role, permissions, mustChangePassword,
            session.CompanyId, refresh, row.ExpiresAtUtc, login?.Notice, null, login?.ShopCode, login?.Businesses,
            login?.ChooseBusiness ?? false, login?.AccountCode, login?.BusinessName, login?.IsOwner ?? false,
            login?.MustVerifyEmail ?? false, login?.Email, login?.EmailConfirmBy);
    }

    /// <summary>A new access token for a live refresh token; the old refresh token is revoked.</summary>
    public static async Task<TokenResponse?> RenewAsync(IServiceProvider services, string refreshToken, CancellationToken ct)
    {
        var db = services.GetRequiredService<IApplicationDbContext>();
        if ((await services.GetRequiredService<ILicenseAllowlistService>().EnsureInstallationAllowedAsync(ct)).IsFailure) return null;
        var hash = TokenService.Hash(refreshToken);
        var row = await db.RefreshTokens.FirstOrDefaultAsync(t => t.TokenHash == hash, ct);
        if (row is null || !row.IsActive) return null;
        var id = row.Id.ToString();
        var session = await db.SignInSessions.IgnoreQueryFilters()
            .FirstOrDefaultAsync(s => s.UserId == row.UserId && (s.RefreshId == id || s.PreviousRefreshId == id), ct);
        var user = await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == row.UserId, ct);
        if (session is null || !session.AcceptsRefresh(id) || user is null || !user.IsActive) return null;
        // An account in a joined group signs in as its person, whose own sign-in may be switched off.
        if (user.LinkedToId is { } rootId && !await db.Users.IgnoreQueryFilters().AnyAsync(u => u.Id == rootId && u.IsActive, ct)) return null;
        var access = await AccountAccess.InBusinessAsync(db, user, session.CompanyId, ct);
        if (access is null || await TrialOverAsync(db, session.CompanyId, ct) is not null) return null;
        session.Resume(DateTime.UtcNow);
        var response = await IssueAsync(services, session, user.Username, user.FullName, (int)access.Role,
            await TeamRoleRules.PermissionsAsync(db, session.CompanyId, access, ct), user.MustChangePassword, null, ct);
        row.Revoke();
        await db.SaveChangesAsync(ct);
        return response;
    }

    /// <summary>Moves the caller's session to another business they have access to.</summary>
    public static async Task<Result<TokenResponse>> SwitchAsync(IServiceProvider services, Guid businessId, CancellationToken ct)
    {
        var db = services.GetRequiredService<IApplicationDbContext>();
        var current = services.GetRequiredService<CurrentUserService>();
        var session = await db.SignInSessions.IgnoreQueryFilters().FirstOrDefaultAsync(s => s.Id == current.SessionId, ct);
        var user = await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == current.UserId, ct);
        if (session is null || user is null) return Result.Failure<TokenResponse>(NoAccess);
        // Found as sign-in finds it: with a confirmed email, the business may be reached through another
        // account of the person's (a group joined by invitation).
        var account = (await EmailFamily.BusinessesAsync(db, user, ct)).FirstOrDefault(f => f.Business.Id == businessId).Account;
        var access = account is null ? null : await AccountAccess.InBusinessAsync(db, account, businessId, ct);
        if (access is null) return Result.Failure<TokenResponse>(NoAccess);
        if (await TrialOverAsync(db, businessId, ct) is { } trialEnded) return Result.Failure<TokenResponse>(trialEnded);
        if (account!.Id == user.Id) session.MoveTo(businessId, session.LicenseKey);
        else
        {
            // That account works in a session of its own, as when it signs in.
            session.End(DateTime.UtcNow);
            db.SignInSessions.Add(session = new SignInSession(businessId, account.Id, session.DeviceId, session.LicenseKey, DateTime.UtcNow));
        }
        return Result.Success(await IssueAsync(services, session, account.Username, account.FullName, (int)access.Role,
            await TeamRoleRules.PermissionsAsync(db, businessId, access, ct), account.MustChangePassword, null, ct));
    }

    public const string NoAccess = "You don't have access to this business.";

    /// <summary>Sign-in's refusal when the business's free trial is over (on the Pakistan date), else null.</summary>
    static async Task<string?> TrialOverAsync(IApplicationDbContext db, Guid businessId, CancellationToken ct)
    {
        var company = await db.Companies.IgnoreQueryFilters().AsNoTracking().FirstOrDefaultAsync(c => c.Id == businessId, ct);
        return company is not null && company.TrialOver(ApplicationUser.PakistanDate(DateTime.UtcNow)) ? company.TrialEndedMessage : null;
    }

    /// <summary>Ends the caller's session and revokes its refresh tokens.</summary>
    public static async Task EndAsync(IServiceProvider services, CancellationToken ct)
    {
        var db = services.GetRequiredService<IApplicationDbContext>();
        var current = services.GetRequiredService<CurrentUserService>();
        var session = await db.SignInSessions.IgnoreQueryFilters().FirstOrDefaultAsync(s => s.Id == current.SessionId, ct);
        if (session is null) return;
        session.End(DateTime.UtcNow);
        var live = await db.RefreshTokens.Where(t => t.UserId == session.UserId && t.DeviceId == session.DeviceId && t.RevokedAtUtc == null).ToListAsync(ct);
        live.ForEach(t => t.Revoke());
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Fills the request's caller from a valid token: false when the session has ended,
    /// the user is gone or inactive, or they no longer have access to the business.</summary>
    public static async Task<bool> ResumeAsync(IServiceProvider services, TokenService.Claims claims, CancellationToken ct)
    {
        var db = services.GetRequiredService<IApplicationDbContext>();
        var session = await db.SignInSessions.IgnoreQueryFilters().AsNoTracking().FirstOrDefaultAsync(s => s.Id == claims.SessionId, ct);
        if (session is null || session.EndedUtc is not null || session.CompanyId != claims.CompanyId) return false;
        var user = await db.Users.IgnoreQueryFilters().AsNoTracking().FirstOrDefaultAsync(u => u.Id == claims.UserId && !u.IsDeleted, ct);
        if (user is null || !user.IsActive) return false;
        var access = await AccountAccess.InBusinessAsync(db, user, claims.CompanyId, ct);
        if (access is null) return false;
        var company = await db.Companies.IgnoreQueryFilters().AsNoTracking().FirstOrDefaultAsync(c => c.Id == claims.CompanyId, ct);
        RoleLimits? limits = null;
        if (access.ShopRoleId is { } roleId && await db.ShopRoles.IgnoreQueryFilters()
                .FirstOrDefaultAsync(r => r.Id == roleId && r.IsActive && !r.IsDeleted, ct) is { } role)
            limits = RoleLimits.FromJson(role.LimitsJson);
        services.GetRequiredService<CurrentUserService>().SignIn(user.Id, user.Username, user.FullName, claims.CompanyId,
            access.Role, await TeamRoleRules.PermissionsAsync(db, claims.CompanyId, access, ct), limits, user.ClientId, user.IsOwner, company?.Plan, session.DeviceId, session.Id);
        return true;
    }
}
