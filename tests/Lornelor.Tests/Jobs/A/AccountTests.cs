/*
 * Drives the account, invitation and sign-in commands through the test host's SendAsync. The first
 * test checks what an owner sees while the licence is unconfirmed. The second follows people who
 * are invited or added directly, through to login. The third has two businesses invite someone who
 * has already signed up; that person accepts one invitation, declines the other, then leaves the
 * joined group. Invitation codes are read back from the host's mail with CodeMailedTo.
 */
using Lornelor.Application.Features.Account;
using Lornelor.Application.Features.Auth;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Domain.Enums;
using Xunit;

namespace Lornelor.Tests.Jobs.A;

public class AccountTests
{
    [Fact]
    public async Task Licence_account_shows_no_made_up_totals_and_refuses_a_second_business()
    {
        await using var host = new TestHost();
        var owner = await host.SignUpAsync();

        var account = await host.SendAsync(new GetAccountQuery());
        Assert.True(account.IsSuccess, account.Error);
        // A fresh sign-up owns Test Traders; because the licence is not confirmed, the allowances
        // read 0 instead of invented figures.
        Assert.Equal(("Test Traders", true, 0, 0), (account.Value.Name, account.Value.IAmOwner, account.Value.BusinessesAllowed, account.Value.UsersAllowed));
        Assert.Equal(owner.CompanyId, Assert.Single(account.Value.Businesses).Id);
        // The trial ends 14 days after today's date in Pakistan time.
        Assert.Equal(Lornelor.Domain.Entities.ApplicationUser.PakistanDate(DateTime.UtcNow).Date.AddDays(14), account.Value.TrialEndsOn);

        var added = await host.SendAsync(new AddAccountBusinessCommand("Second Branch"));
        Assert.StartsWith("LORNELOR couldn't confirm your licence", added.Error);
        // A blank name gets the name message and not the licence message, so the name is checked
        // before the licence.
        Assert.Equal("Type the new business's name.", (await host.SendAsync(new AddAccountBusinessCommand(" "))).Error);
        Assert.Equal(owner.CompanyId, Assert.Single((await host.SendAsync(new GetMyBusinessesQuery())).Value).Id);
        // Clearing the owner flag on the account's only owner is refused.
        Assert.True((await host.SendAsync(new SetAccountOwnerCommand(owner.UserId, false))).IsFailure);
    }

    [Fact]
    public async Task People_are_invited_resent_cancelled_accepted_by_code_and_managed()
    {
        await using var host = new TestHost();
        var owner = await host.SignUpAsync();
        var access = new[] { new BusinessAccessInput(owner.CompanyId, UserRole.Salesman) };

        var nadia = await host.SendAsync(new InvitePersonCommand("Nadia Ali", "nadia@example.com", access));
        Assert.True(nadia.IsSuccess, nadia.Error);
        Assert.StartsWith("Invitation sent to nadia@example.com", nadia.Value.Message);
        var firstCode = host.CodeMailedTo("nadia@example.com");
        var omar = (await host.SendAsync(new InvitePersonCommand("Omar Farooq", "omar@example.com", access))).Value;
        var omarCode = host.CodeMailedTo("omar@example.com");
        // A second invitation to an address that is already invited is refused, whatever name it
        // gives.
        Assert.StartsWith("Nadia Ali is invited already", (await host.SendAsync(new InvitePersonCommand("Nadia", "nadia@example.com", access))).Error);

        // The pending invitee can be edited with an empty user name while the invitation is still
        // open.
        Assert.True((await host.SendAsync(new SaveAccountPersonCommand(nadia.Value.PersonId, "", "Nadia Ali", null, null, access))).IsSuccess);
        Assert.True((await host.SendAsync(new ResendInvitationCommand(nadia.Value.PersonId))).IsSuccess);
        // Resending mails a code again. It is read back because it may not match the first one.
        var code = host.CodeMailedTo("nadia@example.com");
        Assert.True((await host.SendAsync(new CancelInvitationCommand(omar.PersonId))).IsSuccess);

        // The first code can be shown to be dead only when the resent one differs. When they
        // match, this check is skipped.
        if (firstCode != code)
            Assert.Equal(AcceptInvitationByCodeCommandHandler.WrongMessage,
                (await host.SendAsync(new AcceptInvitationByCodeCommand("nadia@example.com", firstCode, "Nadia#2024"))).Error);
        // A cancelled invitation's code gets the same wrong-code message as any other bad code.
        Assert.Equal(AcceptInvitationByCodeCommandHandler.WrongMessage,
            (await host.SendAsync(new AcceptInvitationByCodeCommand("omar@example.com", omarCode, "Omar#2024"))).Error);
        Assert.Equal(AcceptInvitationByCodeCommandHandler.JoinedMessage,
            (await host.SendAsync(new AcceptInvitationByCodeCommand("nadia@example.com", code, "Nadia#2024"))).Value);

        var people = (await host.SendAsync(new GetAccountPeopleQuery())).Value;
        Assert.Contains(people, p => p.Id == nadia.Value.PersonId && p.Access.Single().Role == UserRole.Salesman);
        Assert.Contains(people, p => p.Id == owner.UserId && p.IsOwner);

        // Kamran is added directly with a user name and password, with no invitation, as a
        // Cashier.
        var kamran = await host.SendAsync(new SaveAccountPersonCommand(null, "kamran", "Kamran Shah", "kamran@example.com", "Kamran#2024",
            [new BusinessAccessInput(owner.CompanyId, UserRole.Cashier)], Mobile: "0300 1234567"));
        Assert.True(kamran.IsSuccess, kamran.Error);
        Assert.True((await host.SendAsync(new ResetAccountPersonPasswordCommand(kamran.Value, "Kamran#2025"))).IsSuccess);
        // Deactivating him shows up as IsActive false in the people list.
        Assert.True((await host.SendAsync(new SetAccountPersonActiveCommand(kamran.Value, false))).IsSuccess);
        Assert.False((await host.SendAsync(new GetAccountPeopleQuery())).Value.Single(p => p.Id == kamran.Value).IsActive);

        // Nadia signs in with the password she chose when accepting, and gets the Salesman role
        // from her invitation.
        var nadiaIn = await host.SendAsync(new LoginCommand("nadia@example.com", "Nadia#2024"));
        Assert.True(nadiaIn.IsSuccess, nadiaIn.Error);
        Assert.Equal(UserRole.Salesman, nadiaIn.Value.Role);
        Assert.True((await host.SendAsync(new UpdateUserProfileCommand(nadia.Value.PersonId, "Nadia Ali", "", null, null, null, null, null))).IsSuccess);
        // After her profile update, the same email and password still sign in.
        Assert.True((await host.SendAsync(new LoginCommand("nadia@example.com", "Nadia#2024"))).IsSuccess);

        Assert.True((await host.SendAsync(new SaveAccountPersonCommand(null, "sana", "Sana Butt", "sana@example.com", "Sana#2024",
            [new BusinessAccessInput(owner.CompanyId, UserRole.Manager)]))).IsSuccess);
        // A Manager can invite too: signed in as Sana, inviting a Cashier succeeds.
        await host.SignInAsync("sana", "Sana#2024");
        var cashier = await host.SendAsync(new InvitePersonCommand("Asif Raza", "asif@example.com", [new BusinessAccessInput(owner.CompanyId, UserRole.Cashier)]));
        Assert.True(cashier.IsSuccess, cashier.Error);
    }

    [Fact]
    public async Task Invitations_to_a_signed_up_person_are_accepted_or_declined_and_a_group_is_left()
    {
        await using var host = new TestHost();
        await host.SignUpAsync("owner@example.com");
        var second = await host.SignUpAsync("second@example.com", shop: "Second Traders");
        var invited = await host.SendAsync(new InvitePersonCommand("Owner Name", "owner@example.com", [new BusinessAccessInput(second.CompanyId, UserRole.Manager)]));
        Assert.True(invited.IsSuccess, invited.Error);
        var third = await host.SignUpAsync("third@example.com", shop: "Third Traders");
        await host.SendAsync(new InvitePersonCommand("Owner Name", "owner@example.com", [new BusinessAccessInput(third.CompanyId, UserRole.Manager)]));

        await host.SignInAsync("owner@example.com", "Secret#2024");
        var waiting = (await host.SendAsync(new GetMyInvitationsQuery())).Value;
        Assert.Equal(2, waiting.Count);
        var fromSecond = waiting.Single(i => i.Businesses.Contains("Second Traders"));
        var fromThird = waiting.Single(i => i.Businesses.Contains("Third Traders"));

        var accepted = await host.SendAsync(new AcceptInvitationCommand(fromSecond.Id));
        Assert.True(accepted.IsSuccess, accepted.Error);
        // Accepting adds exactly the inviting business, Second Traders, and no other.
        Assert.Equal([second.CompanyId], accepted.Value.NewBusinessIds);
        Assert.True((await host.SendAsync(new DeclineInvitationCommand(fromThird.Id))).IsSuccess);
        Assert.Empty((await host.SendAsync(new GetMyInvitationsQuery())).Value);
        // A declined invitation leaves the list and can't be accepted afterwards.
        Assert.True((await host.SendAsync(new AcceptInvitationCommand(fromThird.Id))).IsFailure);

        var groups = (await host.SendAsync(new GetMyGroupsQuery())).Value;
        // Two groups: the person's own and the one joined by accepting.
        Assert.Equal(2, groups.Count);
        var joined = groups.Single(g => g.Businesses!.Contains("Second Traders"));
        Assert.True(joined.CanLeave);
        Assert.True((await host.SendAsync(new LeaveGroupCommand(joined.ClientId))).IsSuccess);
        // The person stays in the group's books; their access there has ended.
        var left = (await host.SendAsync(new GetMyGroupsQuery())).Value.Single(g => g.ClientId == joined.ClientId);
        // After leaving, the group shows no businesses for this person (a dash) and can't be left
        // again.
        Assert.Equal(("—", false), (left.Businesses, left.CanLeave));
    }
}
