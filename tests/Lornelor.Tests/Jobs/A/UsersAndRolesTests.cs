/*
 * Tests staff management and custom shop roles, switching the signed-in user with SignInAsync. The
 * first test has the owner create staff, reset a password, promote one user and switch another
 * off. It checks the per-business BusinessAccess rows and which users can sign in. The second
 * saves custom roles with modules, actions and RoleLimits, and assigns, switches off, deletes and
 * restores them. It shows that an active role's actions and report limit replace a user's own
 * rights. It also shows that a manager given role rights can assign roles, and that administrators
 * are then notified.
 */
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Auth.Queries;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Reporting;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.A;

public class UsersAndRolesTests
{
    [Fact]
    public async Task Owner_creates_resets_promotes_and_switches_off_staff()
    {
        await using var host = new TestHost();
        var owner = await host.SignUpAsync();

        var sara = await host.SendAsync(new CreateUserCommand(null, "Sara Khan", "sara@example.com", "Start#2024", UserRole.Salesman));
        Assert.True(sara.IsSuccess, sara.Error);
        var ali = await host.SendAsync(new CreateUserCommand("ali", "Ali Raza", "ali@example.com", "Start#2024", UserRole.Cashier));
        Assert.True(ali.IsSuccess, ali.Error);
        // An administrator can't be created directly, and a second user named "ali" is refused.
        Assert.True((await host.SendAsync(new CreateUserCommand("boss", "Boss", "boss@example.com", "Start#2024", UserRole.Administrator))).IsFailure);
        Assert.True((await host.SendAsync(new CreateUserCommand("ali", "Ali Two", "ali2@example.com", "Start#2024", UserRole.Cashier))).IsFailure);

        var users = await host.SendAsync(new GetUsersQuery());
        Assert.True(users.IsSuccess, users.Error);
        Assert.Contains(users.Value.Items, u => u.Id == sara.Value && u.Role == UserRole.Salesman);
        Assert.Contains(users.Value.Items, u => u.Username == "ali" && u.Role == UserRole.Cashier);
        var detail = await host.SendAsync(new GetUserByIdQuery(ali.Value));
        Assert.Equal("Ali Raza", detail.Value.FullName);

        Assert.True((await host.SendAsync(new ResetUserPasswordCommand(ali.Value, "Reset#2024", "Reset#2024"))).IsSuccess);
        Assert.True((await host.SendAsync(new SetUserAdministratorCommand(sara.Value, true))).IsSuccess);
        Assert.True((await host.SendAsync(new SetUserActiveCommand(ali.Value, false))).IsSuccess);
        // The signed-in owner can't switch off their own access.
        Assert.Equal("You can't switch off your own sign-in.",
            (await host.SendAsync(new SetUserActiveCommand(owner.UserId, false))).Error);

        // Role and active state are kept per business in BusinessAccess, read here with query
        // filters ignored.
        var (saraRole, aliActive) = await host.WithScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<IApplicationDbContext>();
            var access = await db.BusinessAccess.IgnoreQueryFilters().Where(a => a.BusinessId == owner.CompanyId).ToListAsync();
            return (access.Single(a => a.UserId == sara.Value).Role, access.Single(a => a.UserId == ali.Value).IsActive);
        });
        Assert.Equal(UserRole.Administrator, saraRole);
        Assert.False(aliActive);
        Assert.Equal(UserRole.Administrator, (await host.SendAsync(new GetUserByIdQuery(sara.Value))).Value.Role);
        Assert.Contains((await host.SendAsync(new GetUsersQuery(RoleFilter: UserRole.Administrator))).Value.Items, u => u.Id == sara.Value);
        Assert.False((await host.SendAsync(new GetUserByIdQuery(ali.Value))).Value.IsActive);

        // Switched off: Ali can't sign in; Sara, now an administrator, can.
        Assert.True((await host.SendAsync(new LoginCommand("ali@example.com", "Reset#2024"))).IsFailure);
        // The promoted user signs in with their e-mail address and gets the administrator role.
        var saraIn = await host.SendAsync(new LoginCommand("sara@example.com", "Start#2024"));
        Assert.True(saraIn.IsSuccess, saraIn.Error);
        Assert.Equal(UserRole.Administrator, saraIn.Value.Role);
    }

    [Fact]
    public async Task Custom_role_is_saved_assigned_and_its_report_limit_refuses()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        var sara = (await host.SendAsync(new CreateUserCommand(null, "Sara Khan", "sara@example.com", "Start#2024", UserRole.Salesman))).Value;

        var limits = new RoleLimits { Reports = ["SalesByItemGroup"] };
        // The arguments are the role id (null to create), name, modules, actions and optional
        // limits; this role opens only one report.
        var role = await host.SendAsync(new SaveShopRoleCommand(null, "Counter", ["Sales", "Reports"], ["CanCreateInvoice"], limits));
        Assert.True(role.IsSuccess, role.Error);
        // Names are compared ignoring case, and a built-in role's name can't be used.
        Assert.True((await host.SendAsync(new SaveShopRoleCommand(null, "counter", ["Sales"], []))).IsFailure);
        Assert.True((await host.SendAsync(new SaveShopRoleCommand(null, "Administrator", ["Sales"], []))).IsFailure);
        var second = await host.SendAsync(new SaveShopRoleCommand(null, "Stock Keeper", ["Inventory"], []));

        Assert.True((await host.SendAsync(new AssignShopRoleCommand(sara, role.Value))).IsSuccess);
        // Switched off and on again, the role is still Sara's.
        Assert.True((await host.SendAsync(new SetShopRoleActiveCommand(role.Value, false))).IsSuccess);
        Assert.True((await host.SendAsync(new SetShopRoleActiveCommand(role.Value, true))).IsSuccess);
        var roles = await host.SendAsync(new GetShopRolesQuery());
        Assert.Equal(["Counter", "Stock Keeper"], roles.Value.Select(r => r.Name).Order());
        // The assignment survived the role being switched off and on again.
        Assert.Contains(new ShopRoleAssignmentDto(sara, role.Value), (await host.SendAsync(new GetShopRoleAssignmentsQuery())).Value);

        Assert.True((await host.SendAsync(new SetShopRoleActiveCommand(second.Value, false))).IsSuccess);
        // A switched-off role can't be assigned.
        Assert.True((await host.SendAsync(new AssignShopRoleCommand(sara, second.Value))).IsFailure);
        Assert.True((await host.SendAsync(new DeleteShopRoleCommand(second.Value))).IsSuccess);
        // A deleted role leaves the list, and restoring it brings the count back to 2.
        Assert.Single((await host.SendAsync(new GetShopRolesQuery())).Value);
        Assert.True((await host.SendAsync(new RestoreShopRoleCommand(second.Value))).IsSuccess);
        Assert.Equal(2, (await host.SendAsync(new GetShopRolesQuery())).Value.Count);
        Assert.True((await host.SendAsync(new DeleteShopRoleCommand(second.Value))).IsSuccess);

        await host.SignInAsync("sara@example.com", "Start#2024");
        Assert.Equal("Counter", (await host.SendAsync(new GetMyShopRoleQuery())).Value!.Name);
        var refused = await host.SendAsync(new GetSalesBySalespersonQuery());
        // The role's report limit allows only SalesByItemGroup, so this report is refused.
        Assert.Equal("Your role can't open Sales by Salesperson.", refused.Error);
        // The role's actions replace a salesman's own rights: no customers.
        Assert.Equal("You do not have permission to add customers.", (await host.SendAsync(new CreateCustomerCommand("C1", "Ahmed"))).Error);
        // The role gives no right to manage roles, so this user can't save one.
        Assert.True((await host.SendAsync(new SaveShopRoleCommand(null, "Mine", ["Sales"], []))).IsFailure);

        // Switched off, the role no longer stands in for her own rights, which don't open the books.
        await host.SignInAsync("owner@example.com", "Secret#2024");
        Assert.True((await host.SendAsync(new SetShopRoleActiveCommand(role.Value, false))).IsSuccess);
        await host.SignInAsync("sara@example.com", "Start#2024");
        // With the role off, the user falls back to a salesman's own rights, which don't include
        // the accounts.
        Assert.Equal("You do not have permission to see the accounts.", (await host.SendAsync(new GetTrialBalanceQuery())).Error);

        // A manager whose role gives people roles tells the administrators here, one made so by promotion too.
        await host.SignInAsync("owner@example.com", "Secret#2024");
        Assert.True((await host.SendAsync(new SetShopRoleActiveCommand(role.Value, true))).IsSuccess);
        var boss = (await host.SendAsync(new CreateUserCommand(null, "Boss", "boss@example.com", "Start#2024", UserRole.Salesman))).Value;
        Assert.True((await host.SendAsync(new SetUserAdministratorCommand(boss, true))).IsSuccess);
        var ali = (await host.SendAsync(new CreateUserCommand(null, "Ali", "ali@example.com", "Start#2024", UserRole.Manager))).Value;
        // Lead gives the CanAssignRoles action, letting its holder hand out roles.
        var lead = (await host.SendAsync(new SaveShopRoleCommand(null, "Lead", ["Sales"], ["CanManageUsers", "CanAssignRoles", "CanCreateInvoice"]))).Value;
        Assert.True((await host.SendAsync(new AssignShopRoleCommand(ali, lead))).IsSuccess);
        var till = (await host.SendAsync(new SaveShopRoleCommand(null, "Till", ["Sales"], ["CanCreateInvoice"]))).Value;
        await host.SignInAsync("ali@example.com", "Start#2024");
        // The manager, acting through Lead, gives the salesman the Till role; a "Role changed"
        // notice then reaches administrators, including the promoted one.
        var given = await host.SendAsync(new AssignShopRoleCommand(sara, till));
        Assert.True(given.IsSuccess, given.Error);
        Assert.Contains(boss, await host.WithScopeAsync(sp => sp.GetRequiredService<IApplicationDbContext>().UserNotifications
            .Where(n => n.Title == "Role changed").Select(n => n.UserId).ToListAsync()));
    }
}
