/*
 * Tests registration, sign-in and first-run company setup sent in-process. The Db helper reads the
 * context in its own scope with query filters ignored, so the tests see every company's rows. The
 * first registration creates a company with a financial year, warehouse, unit and chart of
 * accounts, and later registrations join it. Setup creates a separate company together with its
 * own administrator. A licence key off the allowlist blocks both registration and sign-in. With
 * AuthGateway enabled, both go through central sign-in and the user and company are copied
 * locally.
 */
using Lornelor.Application.Common.Exceptions;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Company.Commands;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.A;

/// <summary>Registration and first-run company setup, sent in-process as the desktop does
/// (both are kept off the server).</summary>
public class LocalRegistrationTests
{
    /// <summary>
    /// Each call opens a new service scope and its own context for the read.
    /// </summary>
    static Task<T> Db<T>(TestHost host, Func<IApplicationDbContext, Task<T>> read) =>
        host.WithScopeAsync(sp => read(sp.GetRequiredService<IApplicationDbContext>()));

    [Fact]
    public async Task Registration_makes_the_first_company_then_links_later_admins_and_setup_makes_a_company_with_its_admin()
    {
        await using var host = new TestHost();
        // The username is stored in lower case, and a 10-character temporary password is returned.
        var first = await host.SendAsync(new RegisterUserCommand("Shop.Admin", "0300-1234567", UserRole.Administrator));
        Assert.True(first.IsSuccess, first.Error);
        Assert.Equal("shop.admin", first.Value.Username);
        Assert.Equal(10, first.Value.TemporaryPassword.Length);
        // Although this registers as a cashier, the user is stored as an administrator of the same
        // company, as the user list below shows.
        var second = await host.SendAsync(new RegisterUserCommand("clerk", "+92 301 7654321", UserRole.Cashier));
        Assert.True(second.IsSuccess, second.Error);
        // Usernames are compared ignoring case; the message repeats the name as it was typed.
        Assert.Equal("Username 'SHOP.ADMIN' is already taken.",
            (await host.SendAsync(new RegisterUserCommand("SHOP.ADMIN", "03009999999", UserRole.Administrator))).Error);
        // "0300 1234567" matches the "0300-1234567" stored earlier, so spaces and dashes don't
        // make a number new.
        Assert.Equal("This mobile number is already registered.",
            (await host.SendAsync(new RegisterUserCommand("another", "0300 1234567", UserRole.Administrator))).Error);
        // A too-short username and mobile number fail validation by throwing, not with a failed
        // result.
        await Assert.ThrowsAsync<ValidationException>(() => host.SendAsync(new RegisterUserCommand("ab", "12345", UserRole.Administrator)));

        var stored = await Db(host, async db =>
        {
            var company = await db.Companies.IgnoreQueryFilters().SingleAsync();
            var users = await db.Users.IgnoreQueryFilters().OrderBy(u => u.Username).ToListAsync();
            return (company.Id, company.Name, company.IsSetupComplete, Users: users.Select(u => (u.Username, u.Role, u.CompanyId, u.MustChangePassword)).ToList(),
                Years: await db.FinancialYears.IgnoreQueryFilters().CountAsync(),
                Warehouses: await db.Warehouses.IgnoreQueryFilters().CountAsync(w => w.CompanyId == company.Id),
                Units: await db.Units.IgnoreQueryFilters().CountAsync(u => u.CompanyId == company.Id),
                Chart: await db.ChartOfAccounts.IgnoreQueryFilters().CountAsync(a => a.CompanyId == company.Id));
        });
        // The company is named from the username as typed, keeping its capitals, and gets one
        // financial year, warehouse and unit.
        Assert.Equal(("Shop.Admin's Company", true, 1, 1, 1), (stored.Name, stored.IsSetupComplete, stored.Years, stored.Warehouses, stored.Units));
        Assert.True(stored.Chart > 0);
        // Both users share the first company, are administrators, and must change their password.
        Assert.Equal([("clerk", UserRole.Administrator, stored.Id, true), ("shop.admin", UserRole.Administrator, stored.Id, true)], stored.Users);

        var login = await host.SendAsync(new LoginCommand("shop.admin", first.Value.TemporaryPassword));
        Assert.True(login.IsSuccess, login.Error);
        // Signing in with the temporary password succeeds and still reports that the password must
        // be changed.
        Assert.Equal((first.Value.UserId, stored.Id, true), (login.Value.UserId, login.Value.CompanyId, login.Value.MustChangePassword));

        DateTime start = new(2026, 7, 1), end = new(2027, 6, 30);
        // Setup builds the command with everything fixed except the year end, so the refused and
        // accepted calls differ only there.
        SetupCompanyCommand Setup(DateTime yearEnd) => new("Khan Traders", "Khan & Sons", null, null, "042-1234567", "khan@example.com",
            "1 Mall Road", "Lahore", "Pakistan", "PKR", "Rs", start, yearEnd, "khan.admin", "Khan Admin", "Secret#2024");
        // A year end equal to the start date fails validation by throwing, with the message among
        // the errors.
        var refused = await Assert.ThrowsAsync<ValidationException>(() => host.SendAsync(Setup(start)));
        Assert.Contains("Financial year end date must be after start date.", refused.Errors.SelectMany(e => e.Value));
        var setup = await host.SendAsync(Setup(end));
        Assert.True(setup.IsSuccess, setup.Error);
        var made = await Db(host, async db => (await db.Companies.IgnoreQueryFilters().SingleAsync(c => c.Id == setup.Value),
            await db.FinancialYears.IgnoreQueryFilters().SingleAsync(y => y.CompanyId == setup.Value),
            await db.Users.IgnoreQueryFilters().SingleAsync(u => u.CompanyId == setup.Value)));
        // The company made by setup is complete at once and keeps the trading name, currency and
        // city given.
        Assert.Equal(("Khan & Sons", "PKR", "Lahore", true), (made.Item1.TradingName, made.Item1.CurrencyCode, made.Item1.City, made.Item1.IsSetupComplete));
        // The year's name is built from the start and end years.
        Assert.Equal(("FY 2026-2027", start, end), (made.Item2.Name, made.Item2.StartDate, made.Item2.EndDate));
        Assert.Equal(("khan.admin", UserRole.Administrator), (made.Item3.Username, made.Item3.Role));
        var admin = await host.SendAsync(new LoginCommand("khan.admin", "Secret#2024"));
        Assert.True(admin.IsSuccess, admin.Error);
        Assert.Equal(setup.Value, admin.Value.CompanyId);
    }

    [Fact]
    public async Task An_installation_whose_licence_key_is_not_on_the_allowlist_can_neither_register_nor_sign_in()
    {
        // This configured key isn't on the allowlist. Registration and sign-in both return the
        // service's message, and no user or company is written.
        await using var host = new TestHost(new() { ["License:Key"] = "LORNELOR-AAAA-BBBB-CCCC-DDDD" });
        Assert.Equal(LicenseAllowlistService.NotAllowedMessage,
            (await host.SendAsync(new RegisterUserCommand("shop.admin", "03001234567", UserRole.Administrator))).Error);
        Assert.Equal(LicenseAllowlistService.NotAllowedMessage, (await host.SendAsync(new LoginCommand("shop.admin", "Secret#2024"))).Error);
        Assert.Equal(0, await Db(host, db => db.Users.IgnoreQueryFilters().CountAsync()));
        Assert.Equal(0, await Db(host, db => db.Companies.IgnoreQueryFilters().CountAsync()));
    }

    [Fact]
    public async Task With_central_sign_in_registration_and_sign_in_go_through_it_and_keep_local_copies()
    {
        await using var host = new TestHost(new() { ["AuthGateway:Enabled"] = "true" });
        var reg = await host.SendAsync(new RegisterUserCommand("Remote.Admin", "0300-1234567", UserRole.Administrator));
        Assert.True(reg.IsSuccess, reg.Error);
        // The central sign-in's duplicate-username message differs from the local one tested
        // above.
        Assert.Equal("That username is taken.", (await host.SendAsync(new RegisterUserCommand("remote.admin", "03017654321", UserRole.Administrator))).Error);

        var local = await Db(host, async db => (await db.Users.IgnoreQueryFilters().SingleAsync(), await db.Companies.IgnoreQueryFilters().SingleAsync()));
        // The local copy keeps the id central sign-in returned, stores the username in lower case,
        // and requires a password change.
        Assert.Equal((reg.Value.UserId, "remote.admin", UserRole.Administrator, true), (local.Item1.Id, local.Item1.Username, local.Item1.Role, local.Item1.MustChangePassword));
        Assert.Equal((local.Item2.Id, "Remote.Admin's Company"), (local.Item1.CompanyId, local.Item2.Name));

        Assert.Equal("The username or password isn't right.", (await host.SendAsync(new LoginCommand("remote.admin", "Wrong#2024"))).Error);
        // With central sign-in on, fingerprint sign-in is refused before any password check.
        Assert.Equal("Fingerprint sign-in isn't available with online sign-in. Use your password.",
            (await host.SendAsync(new LoginCommand("remote.admin", "", FingerprintKeyId: "key-1", FingerprintProof: "proof"))).Error);
        // " Remote.Admin " is trimmed and matched regardless of case, signing in as the stored
        // lower-case user.
        var login = await host.SendAsync(new LoginCommand(" Remote.Admin ", reg.Value.TemporaryPassword));
        Assert.True(login.IsSuccess, login.Error);
        Assert.Equal((reg.Value.UserId, local.Item2.Id, UserRole.Administrator, true),
            (login.Value.UserId, login.Value.CompanyId, login.Value.Role, login.Value.MustChangePassword));
        // Central sign-in gives the default administrator permissions.
        Assert.Equal(UserPermissions.GetDefaultPermissions(UserRole.Administrator), login.Value.Permissions);
        // Signing in reused the local copy and added no second user.
        Assert.Equal(1, await Db(host, db => db.Users.IgnoreQueryFilters().CountAsync()));
    }
}
