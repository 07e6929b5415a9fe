/*
 * Drives one signed-up owner through the profile commands in order, all sent through the test
 * host's mediator. It covers changing the sign-in email with a mailed code, confirming the
 * password, saving sign-in safety settings, enrolling a laptop for fingerprint sign-in with an RSA
 * key pair, and saving per-screen shortcut keys. Every step shares the host's current session and
 * outbox, so order matters: the email change comes before the fingerprint login that names the new
 * address, and two-step sign-in is switched on before that login asks for a mailed code. It ends
 * by promoting a second user to administrator, signing in as that user, and checking enrolment and
 * the lockout after wrong passwords.
 */
using System.Security.Cryptography;
using System.Text;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Auth;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Company;
using Lornelor.Domain.Enums;
using Lornelor.Infrastructure.Services;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.A;

public class MyProfileTests
{
    [Fact]
    public async Task Profile_email_sign_in_safety_fingerprint_and_shortcuts()
    {
        await using var host = new TestHost();
        var me = await host.SignUpAsync();

        Assert.Equal(new MyEmailDto("owner@example.com", true, false), (await host.SendAsync(new GetMyEmailQuery())).Value);
        // The email passed here is the one already on record, so this update doesn't go through
        // the mailed-code confirmation used below.
        var profile = await host.SendAsync(new UpdateUserProfileCommand(me.UserId, "Owner Renamed", "owner@example.com", "0300 1234567", "Director", null, null, null));
        Assert.True(profile.IsSuccess, profile.Error);

        // Password confirmation is checked both ways against the password set at sign-up.
        Assert.True((await host.SendAsync(new ConfirmMyPasswordCommand("Wrong#2024"))).IsFailure);
        Assert.True((await host.SendAsync(new ConfirmMyPasswordCommand("Secret#2024"))).IsSuccess);

        // Asking for a code for the new address mails it, and CodeMailedTo reads that code back
        // from the host's outbox.
        Assert.True((await host.SendAsync(new SendMyEmailCodeCommand("boss@example.com"))).IsSuccess);
        var code = host.CodeMailedTo("boss@example.com");
        // The wrong code is whichever of two six-digit strings differs from the real one, so this
        // failure can't come from an accidental match.
        Assert.True((await host.SendAsync(new ConfirmMyEmailCommand("boss@example.com", code == "123456" ? "654321" : "123456"))).IsFailure);
        var confirmed = await host.SendAsync(new ConfirmMyEmailCommand("boss@example.com", code));
        Assert.True(confirmed.IsSuccess, confirmed.Error);
        // From here on the new address is the one on record, and the fingerprint login below signs
        // in with it.
        Assert.Equal("boss@example.com", (await host.SendAsync(new GetMyEmailQuery())).Value.Email);

        // An idle lock of 500 minutes is outside the allowed range of 0 to 240, so the command is
        // refused with that message.
        Assert.Equal("Lock after 0 (never) to 240 minutes.", (await host.SendAsync(new SaveSignInSafetyCommand(false, 500))).Error);
        var safety = await host.SendAsync(new SaveSignInSafetyCommand(true, 30));
        Assert.True(safety.IsSuccess, safety.Error);
        var read = (await host.SendAsync(new GetSignInSafetyQuery())).Value;
        // The two-step flag and the 30-minute idle lock are read back exactly as they were saved.
        Assert.Equal((true, 30), (read.TwoStep, read.IdleLockMinutes));

        // The RSA key pair acts as the laptop's fingerprint key. Its public half is sent as base64
        // SubjectPublicKeyInfo, and each challenge is signed with SHA-256 and PKCS#1 v1.5 padding.
        using var rsa = RSA.Create(2048);
        var publicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        var challenge = FingerprintSignIn.NewChallenge("laptop-1");
        var signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(challenge), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // Enrolment also needs the account password, and a wrong one fails it even though the
        // signature is valid.
        Assert.Equal("Your password isn't right.", (await host.SendAsync(new EnableFingerprintSignInCommand("laptop-1", publicKey, challenge, signature, "Front desk", "Wrong#2024"))).Error);
        var enabled = await host.SendAsync(new EnableFingerprintSignInCommand("laptop-1", publicKey, challenge, signature, "Front desk", "Secret#2024"));
        Assert.True(enabled.IsSuccess, enabled.Error);
        // The enrolled laptop is listed under the computer name given at enrolment.
        Assert.Equal("Front desk", Assert.Single((await host.SendAsync(new GetFingerprintLaptopsQuery())).Value).ComputerName);
        // Signed in by fingerprint on the laptop the request names; new to it, the mailed code is asked too.
        Task<Result<LoginResult>> OnLaptop(string? code) => host.WithScopeAsync(sp =>
        {
            // The device id is set on this scope's DeviceService before the login is sent, so the
            // handler running in the same scope sees it.
            sp.GetRequiredService<DeviceService>().DeviceId = "LAPTOP-1";
            // A fresh challenge is made and signed for each attempt, and the password is passed
            // empty, which leaves the signed challenge as the only proof.
            var line = FingerprintSignIn.NewChallenge("laptop-1");
            var proof = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(line), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            return sp.GetRequiredService<ISender>().Send(new LoginCommand("boss@example.com", "", "laptop-1", proof, FingerprintChallenge: line, SignInCode: code));
        });
        // With two-step on, the first attempt without a code is refused with the code-needed
        // message, and the next attempt passes the code read from the outbox.
        Assert.StartsWith(TwoStepSignIn.CodeNeeded, (await OnLaptop(null)).Error);
        var byFinger = await OnLaptop(host.CodeMailedTo("boss@example.com"));
        Assert.True(byFinger.IsSuccess, byFinger.Error);
        // Disabling the laptop by its id removes it from the enrolled list.
        Assert.True((await host.SendAsync(new DisableFingerprintSignInCommand("laptop-1"))).IsSuccess);
        Assert.Empty((await host.SendAsync(new GetFingerprintLaptopsQuery())).Value);

        // Two screens bound to the same key are refused with a message naming the clashing key.
        Assert.Equal("The key F2 is on more than one screen.", (await host.SendAsync(new SaveMyShortcutsCommand(false,
            new Dictionary<string, string> { ["payment-voucher"] = "F2", ["receipt-voucher"] = "F2" }))).Error);
        var keys = new Dictionary<string, string> { ["payment-voucher"] = "F2", ["receipt-voucher"] = "F3" };
        Assert.True((await host.SendAsync(new SaveMyShortcutsCommand(false, keys))).IsSuccess);
        var shortcuts = (await host.SendAsync(new GetMyShortcutsQuery())).Value;
        // The false passed as the command's first argument is read back as FollowBusiness.
        Assert.False(shortcuts.FollowBusiness);
        Assert.Equal("F3", shortcuts.Keys["receipt-voucher"]);

        // A salesman made an administrator here turns it on for his own laptop too.
        Assert.True((await host.SendAsync(new SaveSignInSafetyCommand(false, 30))).IsSuccess);
        // The new user is given administrator rights, and SignInAsync then switches the host's
        // session to that user, so the commands that follow run as that user.
        var sara = (await host.SendAsync(new CreateUserCommand(null, "Sara Khan", "sara@example.com", "Start#2024", UserRole.Salesman))).Value;
        Assert.True((await host.SendAsync(new SetUserAdministratorCommand(sara, true))).IsSuccess);
        await host.SignInAsync("sara@example.com", "Start#2024");
        // The same RSA key is enrolled again under a different laptop id for the second account,
        // and the enrolment succeeds.
        var line = FingerprintSignIn.NewChallenge("laptop-2");
        var signed = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(line), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var hers = await host.SendAsync(new EnableFingerprintSignInCommand("laptop-2", publicKey, line, signed, "Counter", "Start#2024"));
        Assert.True(hers.IsSuccess, hers.Error);

        // Locked by wrong passwords, her right one doesn't turn it on either.
        for (var i = 0; i < 5; i++)
            await host.SendAsync(new EnableFingerprintSignInCommand("laptop-2", publicKey, line, signed, "Counter", "Wrong#2024"));
        // After five wrong passwords the account is locked, so even the right password then gets
        // the lockout message.
        Assert.Equal("Too many wrong passwords. Try again in 15 minutes.",
            (await host.SendAsync(new EnableFingerprintSignInCommand("laptop-2", publicKey, line, signed, "Counter", "Start#2024"))).Error);
    }
}
