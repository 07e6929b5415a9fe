/*
 * Sign-in tests in which each test builds a fresh TestHost and works through mediator commands and
 * the static Sessions helpers for renewing, resuming and switching. Together they cover a
 * successful login and the two different wrong-details messages, refresh-token renewal and the
 * events that end it (a licence key off the allowlist, logout, deactivation, a password reset),
 * trial sign-up, switching into a business joined by invitation, a remembered computer under
 * two-step sign-in, and the forgotten-password code. Every Sessions helper runs inside
 * WithScopeAsync, so each call gets its own scoped services. In these tests, ResumeAsync is called
 * with a read access token before SwitchAsync or a password confirmation in the same scope.
 */
using Lornelor.Api;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Exceptions;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Common.Licensing;
using Lornelor.Application.Features.Account;
using Lornelor.Application.Features.Auth;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Enums;
using Lornelor.Infrastructure.Services;
using Lornelor.Shared.Contracts;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.A;

public class SignInTests
{
    /// <summary>
    /// These credentials are shared across the tests, which sign in with them again after other
    /// shops have been created.
    /// </summary>
    const string Email = "owner@example.com", Password = "Secret#2024";

    [Fact]
    public async Task Sign_in_answers_owner_refuses_wrong_password_renews_and_signs_out()
    {
        await using var host = new TestHost();
        var token = await host.SignUpAsync(Email, Password);

        // The token returned by sign-up carries the role as an int, so the comparison casts the
        // Administrator role to match.
        Assert.Equal((int)UserRole.Administrator, token.Role);
        Assert.True(token.IsOwner);
        Assert.Equal("Test Traders", token.BusinessName);
        Assert.StartsWith("Free trial: 14 days left", token.Notice);

        var login = await host.SendAsync(new LoginCommand(Email, Password));
        Assert.True(login.IsSuccess, login.Error);
        Assert.Equal(token.CompanyId, login.Value.CompanyId);
        Assert.Equal(UserRole.Administrator, login.Value.Role);
        Assert.False(string.IsNullOrEmpty(login.Value.Permissions));

        var wrong = await host.SendAsync(new LoginCommand(Email, "Wrong#2024"));
        // A known email with the wrong password and an unknown name get different messages,
        // EmailWrongMessage and WrongDetailsMessage respectively.
        Assert.Equal(LoginCommandHandler.EmailWrongMessage, wrong.Error);
        var byName = await host.SendAsync(new LoginCommand("nobody", Password));
        Assert.Equal(LoginCommandHandler.WrongDetailsMessage, byName.Error);

        // Renewal gives a new access token. Its refresh token is the one carried into the later
        // renewal checks.
        var renewed = await host.WithScopeAsync(sp => Sessions.RenewAsync(sp, token.RefreshToken!, default));
        Assert.NotNull(renewed);
        Assert.NotEqual(token.AccessToken, renewed!.AccessToken);

        // A licence key off the installation allowlist stops renewal as it stops sign-in.
        var settings = host.Services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
        // Setting License:Key in the live configuration makes renewal return null. Clearing it
        // back to null afterwards leaves the rest of the test unaffected.
        settings["License:Key"] = "LORNELOR-AAAA-BBBB-CCCC-DDDD";
        Assert.Null(await host.WithScopeAsync(sp => Sessions.RenewAsync(sp, renewed.RefreshToken!, default)));
        settings["License:Key"] = null;

        Assert.True((await host.SendAsync(new LogoutCommand(token.UserId))).IsSuccess);
        // After logout, the refresh token renewed earlier no longer renews.
        Assert.Null(await host.WithScopeAsync(sp => Sessions.RenewAsync(sp, renewed.RefreshToken!, default)));
    }

    [Fact]
    public async Task Sign_up_without_key_starts_trial_with_chart_and_a_key_is_refused_by_the_licence_server()
    {
        await using var host = new TestHost();
        var token = await host.SignUpAsync(Email, Password);

        var (plan, trialEnds, accounts, owner) = await host.WithScopeAsync(async sp =>
        {
            // IgnoreQueryFilters bypasses the context's global query filters, so these reads don't
            // depend on the scope's session.
            var db = sp.GetRequiredService<IApplicationDbContext>();
            var company = await db.Companies.IgnoreQueryFilters().SingleAsync();
            var chart = await db.ChartOfAccounts.IgnoreQueryFilters().CountAsync(a => a.CompanyId == company.Id);
            var user = await db.Users.IgnoreQueryFilters().SingleAsync(u => u.CompanyId == company.Id);
            return (company.Plan, company.TrialEndsOn, chart, user.IsOwner);
        });
        Assert.Equal("trial", plan);
        // The trial end and today are both taken in the domain's calendar, so the gap is 14 whole
        // days whatever the UTC time of day.
        Assert.Equal(14, (trialEnds!.Value.Date - ApplicationUserDate()).Days);
        // More than ten chart accounts shows that a default chart was set up with the trial
        // company.
        Assert.True(accounts > 10);
        Assert.True(owner);

        var keyed = await host.SendAsync(new CreateShopCommand("LORNELOR-ABCD-EFGH-JKLM-NPQR", "Keyed Shop", "Keyed Owner",
            "", Password, Email: "keyed@example.com"));
        // A well-formed key that the licence server didn't issue comes back as a NotIssued
        // failure. A malformed key instead throws ValidationException rather than returning a
        // failure.
        Assert.Equal(LicenseAccount.NotIssued, keyed.Error);
        await Assert.ThrowsAsync<ValidationException>(() => host.SendAsync(new CreateShopCommand("1234", "Bad Key Shop",
            "Owner", "", Password, Email: "bad@example.com")));
        // A trial needs the emailed sign-up code.
        var noCode = await host.SendAsync(new CreateShopCommand(null, "No Code", "Owner", "", Password,
            Email: "nocode@example.com", EmailCode: "000000"));
        // A wrong emailed code fails sign-up. The count of one company afterwards confirms that
        // the keyed, bad-key and no-code attempts created no business.
        Assert.True(noCode.IsFailure);
        Assert.Equal(1, await host.WithScopeAsync(sp =>
            sp.GetRequiredService<IApplicationDbContext>().Companies.IgnoreQueryFilters().CountAsync()));
    }

    [Fact]
    public async Task Switch_reaches_a_business_of_a_group_joined_by_invitation_and_no_other()
    {
        await using var host = new TestHost();
        await host.SignUpAsync(Email, Password);
        var third = await host.SignUpAsync("third@example.com", shop: "Third Traders");
        var second = await host.SignUpAsync("second@example.com", shop: "Second Traders");
        await host.SendAsync(new InvitePersonCommand("Owner", Email, [new BusinessAccessInput(second.CompanyId, UserRole.Manager)]));
        await host.SignInAsync(Email, Password);
        var invitation = Assert.Single((await host.SendAsync(new GetMyInvitationsQuery())).Value);
        Assert.True((await host.SendAsync(new AcceptInvitationCommand(invitation.Id))).IsSuccess);

        Task<Result<TokenResponse>> SwitchTo(Guid businessId, TokenResponse? from = null) => host.WithScopeAsync(async sp =>
        {
            // The session is resumed from a parsed access token, the host's current one unless
            // another is passed, and the switch then runs in that same scope.
            await Sessions.ResumeAsync(sp, sp.GetRequiredService<TokenService>().Read((from ?? host.Session!).AccessToken, DateTime.UtcNow)!, default);
            return await Sessions.SwitchAsync(sp, businessId, default);
        });
        // The third business never invited this person, so the switch is refused. The invited
        // business opens with the Manager role granted in the invitation.
        Assert.Equal(Sessions.NoAccess, (await SwitchTo(third.CompanyId)).Error);
        var switched = (await SwitchTo(second.CompanyId)).Value;
        Assert.Equal((second.CompanyId, (int)UserRole.Manager), (switched.CompanyId, switched.Role));

        // The person's own sign-in switched off ends renewal there too, as sign-in refuses them.
        await host.WithScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<IApplicationDbContext>();
            (await db.Users.IgnoreQueryFilters().SingleAsync(u => u.EmailKey == Email)).Deactivate();
            return await db.SaveChangesAsync(default);
        });
        Assert.Null(await host.WithScopeAsync(sp => Sessions.RenewAsync(sp, switched.RefreshToken!, default)));

        // A business whose free trial is over is refused as sign-in refuses it.
        await host.WithScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<IApplicationDbContext>();
            (await db.Companies.IgnoreQueryFilters().SingleAsync(c => c.Id == second.CompanyId)).StartTrial(new DateTime(2026, 11, 1));
            return await db.SaveChangesAsync(default);
        });
        Assert.Equal("Second Traders's free trial ended on 01 Nov 2026. Add your LORNELOR licence key to keep using it.",
            (await SwitchTo(second.CompanyId, switched)).Error);
    }

    [Fact]
    public async Task A_joined_group_account_keeps_its_computer_known_and_unlocks_with_the_person_s_password()
    {
        await using var host = new TestHost();
        await host.SignUpAsync(Email, Password);
        var second = await host.SignUpAsync("second@example.com", shop: "Second Traders");
        await host.SendAsync(new InvitePersonCommand("Owner", Email, [new BusinessAccessInput(second.CompanyId, UserRole.Manager)]));
        await host.SignInAsync(Email, Password);
        await host.SendAsync(new AcceptInvitationCommand(Assert.Single((await host.SendAsync(new GetMyInvitationsQuery())).Value).Id));
        // Two-step sign-in is switched on, with a 15-minute idle lock, before the logins from the
        // PC.
        await host.SendAsync(new SaveSignInSafetyCommand(true, 15));

        Task<Result<LoginResult>> OnPc(string? code) => host.WithScopeAsync(sp =>
        {
            sp.GetRequiredService<DeviceService>().DeviceId = "PC-1";
            return sp.GetRequiredService<ISender>().Send(new LoginCommand(Email, Password, SignInCode: code, BusinessId: second.CompanyId));
        });
        // The first login from this PC asks for a code, and the mailed code lets it in. The third
        // attempt succeeds with no code, showing the computer is now known for the joined
        // business.
        Assert.StartsWith(TwoStepSignIn.CodeNeeded, (await OnPc(null)).Error);
        Assert.True((await OnPc(host.CodeMailedTo(Email))).IsSuccess);
        var again = await OnPc(null);
        Assert.True(again.IsSuccess, again.Error);

        var unlocked = await host.WithScopeAsync(async sp =>
        {
            // OpenAsync turns the login result into tokens, and ResumeAsync restores that session
            // in the scope. ConfirmMyPasswordCommand then checks the person's own password, which
            // is the unlock.
            var opened = await Sessions.OpenAsync(sp, again.Value, default);
            await Sessions.ResumeAsync(sp, sp.GetRequiredService<TokenService>().Read(opened.AccessToken, DateTime.UtcNow)!, default);
            return await sp.GetRequiredService<ISender>().Send(new ConfirmMyPasswordCommand(Password));
        });
        Assert.True(unlocked.IsSuccess, unlocked.Error);
    }

    /// <summary>
    /// Today's date as converted by the domain's date method, so it matches the calendar in which
    /// the trial end is stored.
    /// </summary>
    static DateTime ApplicationUserDate() => Lornelor.Domain.Entities.ApplicationUser.PakistanDate(DateTime.UtcNow).Date;

    [Fact]
    public async Task Forgotten_password_code_from_the_outbox_resets_once()
    {
        await using var host = new TestHost();
        var token = await host.SignUpAsync(Email, Password);

        // Asking for a reset answers with SentMessage and mails a six-digit code, which the outbox
        // read returns.
        var sent = await host.SendAsync(new RequestPasswordResetCommand("", Email));
        Assert.Equal(PasswordReset.SentMessage, sent.Value);
        var code = host.CodeMailedTo(Email);
        Assert.Matches(@"^\d{6}$", code);

        // The wrong code is chosen so that it can never equal the real one.
        var wrongCode = code == "111111" ? "222222" : "111111";
        var wrong = await host.SendAsync(new ResetForgottenPasswordCommand("", Email, wrongCode, "Fresh#Pass2025"));
        Assert.Equal(PasswordReset.WrongCodeMessage, wrong.Error);

        Assert.True((await host.SendAsync(new ResetForgottenPasswordCommand("", Email, code, "Fresh#Pass2025"))).IsSuccess);
        // A session signed in before the reset can't renew itself past it.
        Assert.Null(await host.WithScopeAsync(sp => Sessions.RenewAsync(sp, token.RefreshToken!, default)));
        // A second reset reusing the same code is refused, so a code works only once.
        var again = await host.SendAsync(new ResetForgottenPasswordCommand("", Email, code, "Other#Pass2026"));
        Assert.Equal(PasswordReset.WrongCodeMessage, again.Error);

        // After the reset, the old password fails and the new one signs in.
        Assert.True((await host.SendAsync(new LoginCommand(Email, Password))).IsFailure);
        Assert.True((await host.SendAsync(new LoginCommand(Email, "Fresh#Pass2025"))).IsSuccess);

        // An unknown address gets the same answer, and no mail.
        var mails = host.Outbox().Count;
        Assert.Equal(PasswordReset.SentMessage, (await host.SendAsync(new RequestPasswordResetCommand("", "ghost@example.com"))).Value);
        // An unknown address gets the same SentMessage, and the outbox count stays the same, so no
        // mail was sent.
        Assert.Equal(mails, host.Outbox().Count);
    }
}
