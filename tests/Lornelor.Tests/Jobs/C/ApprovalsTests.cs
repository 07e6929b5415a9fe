/*
 * Checks the voucher approval queue from start to finish. Vouchers saved by a user whose rules
 * hold them get a voucher record but no journal entry, and they stay out of the balances until
 * another user decides. Approving posts the held voucher and returns its number, while rejecting
 * only marks it. The tests set up users, shop roles and approval rules through commands, then
 * switch users with SignInAsync so that each step runs as the user it names.
 */
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Auth.Roles;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Vouchers;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Lornelor.Tests.Jobs.C;

/// <summary>A cashier's vouchers wait for approval; approve replays and posts, reject leaves the books alone.</summary>
public class ApprovalsTests
{
    [Fact]
    public async Task Held_voucher_posts_on_approve_and_not_on_reject()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        // The signed-up owner creates both users, and the cashier's own vouchers are the ones
        // held.
        var clerk = await host.SendAsync(new CreateUserCommand("clerk", "Desk Clerk", "clerk@example.com", "Clerk#2024", UserRole.Cashier));
        Assert.True(clerk.IsSuccess, clerk.Error);
        Assert.True((await host.SendAsync(new CreateUserCommand("boss", "Floor Manager", "boss@example.com", "Boss#2024", UserRole.Manager))).IsSuccess);
        // A cashier may not post journals by default; the clerk's role gives that one right.
        var role = await host.SendAsync(new SaveShopRoleCommand(null, "Journal Clerk", ["Accounts"], ["CanCreateJournalEntry", "CanViewAccounts"]));
        Assert.True((await host.SendAsync(new AssignShopRoleCommand(clerk.Value, role.Value))).IsSuccess);
        var cash = await Books.AccountAsync(host, "1101001");
        var capital = await Books.AccountAsync(host, "3101001");
        // Builds a balanced journal that debits the cash account by the amount and credits capital
        // by the same amount, so 5,000 posts 5,000 on each side.
        SaveVoucherCommand Journal(decimal amount) => new(null, VoucherKind.Journal, VoucherMode.General, DateTime.Today,
            JournalLines: [new(cash, amount, 0m), new(capital, 0m, amount)], Narration: $"Capital {amount}");

        await host.SignInAsync("clerk", "Clerk#2024");
        var first = await host.SendAsync(Journal(5_000m));
        var second = await host.SendAsync(Journal(700m));
        Assert.True(first.IsSuccess && second.IsSuccess, first.Error ?? second.Error);
        // The voucher is held: it has no journal entry id yet, and cash still reads 0.
        Assert.True(first.Value.PendingApproval);
        Assert.Equal(Guid.Empty, first.Value.JournalEntryId);
        Assert.Equal(0m, await Books.BalanceAsync(host, "1101001"));
        // The requester can't decide their own voucher, even though their role lets them post
        // journals.
        Assert.Equal("You can't approve your own request: another approver must.",
            (await host.SendAsync(new ApproveVoucherCommand(first.Value.VoucherId))).Error);

        // A manager decides at the default level without the right to post journals himself.
        await host.SignInAsync("boss", "Boss#2024");
        var queue = (await host.SendAsync(new GetVoucherApprovalsQuery(PendingOnly: true))).Value;
        // The queue order isn't asserted, so the amounts are sorted first.
        Assert.Equal([700m, 5_000m], queue.Select(a => a.Amount).Order().ToList());
        // On failure the message shows who the item waits for and who asked for it.
        Assert.All(queue, a => Assert.True(a.CanDecide, a.WaitingFor + "|" + a.RequestedBy));

        var approved = await host.SendAsync(new ApproveVoucherCommand(first.Value.VoucherId, "ok"));
        Assert.True(approved.IsSuccess, approved.Error);
        // Approval answers with the posted voucher number, and cash then holds the 5,000.
        Assert.StartsWith("JV", approved.Value);
        Assert.Equal(5_000m, await Books.BalanceAsync(host, "1101001"));
        // A second decision on the same voucher is refused.
        Assert.Equal("It has been decided already.", (await host.SendAsync(new ApproveVoucherCommand(first.Value.VoucherId))).Error);

        await host.SignInAsync("owner@example.com", "Secret#2024");
        // The owner rejects the 700 voucher, and cash stays at 5,000 because that voucher never
        // posted.
        var rejected = await host.SendAsync(new RejectVoucherCommand(second.Value.VoucherId, "Wrong amount"));
        Assert.True(rejected.IsSuccess, rejected.Error);
        Assert.Equal(5_000m, await Books.BalanceAsync(host, "1101001"));
        Assert.Empty((await host.SendAsync(new GetVoucherApprovalsQuery(PendingOnly: true))).Value);
        var all = (await host.SendAsync(new GetVoucherApprovalsQuery())).Value;
        // Sorted by amount, highest first: the 5,000 voucher is approved and the 700 one is
        // rejected.
        Assert.Equal([ApprovalStatus.Approved, ApprovalStatus.Rejected], all.OrderByDescending(a => a.Amount).Select(a => a.Status).ToList());
        // Only the approved voucher counts as a journal voucher.
        Assert.Equal(1, (await host.SendAsync(new CountVouchersQuery(VoucherKind.Journal))).Value);
    }

    [Fact]
    public async Task Held_purchase_bill_is_kept_in_the_queue_and_posts_on_approve()
    {
        await using var host = new TestHost();
        var shop = await E.Shop.OpenAsync(host);
        var options = (await host.SendAsync(new GetCompanyOptionsQuery())).Value;
        // Sets one rule for receipt vouchers, tagged purchase-invoice, with a single level from
        // amount 0 and no named approvers.
        Assert.True((await host.SendAsync(new SaveCompanyOptionsCommand(options with { VoucherApprovalRules =
            [new(VoucherKind.Receipt, true, true, [new ApprovalLevel(0m, null)], "purchase-invoice")] }))).IsSuccess);
        Assert.True((await host.SendAsync(new CreateUserCommand("boss", "Floor Manager", "boss@example.com", "Boss#2024", UserRole.Manager))).IsSuccess);

        await host.SignInAsync("boss", "Boss#2024");
        var bill = await host.SendAsync(new CreatePurchaseInvoiceCommand(shop.Supplier, [new DocumentLineInput(shop.Widget, 5, 10m)], WarehouseId: shop.Main));
        // The manager's bill isn't created; the command fails with a message saying it went for
        // approval.
        Assert.StartsWith("Sent for approval", bill.Error);

        await host.SignInAsync("owner@example.com", "Secret#2024");
        var held = Assert.Single((await host.SendAsync(new GetVoucherApprovalsQuery(PendingOnly: true))).Value);
        Assert.True((await host.SendAsync(new ApproveVoucherCommand(held.Id))).IsSuccess);
        // Approving the held item replays the bill, so exactly one purchase invoice is stored.
        Assert.Equal(1, await shop.Read(db => db.PurchaseInvoices.CountAsync()));
    }

    [Fact]
    public async Task A_switched_off_shop_role_no_longer_approves()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        var clerk = (await host.SendAsync(new CreateUserCommand("clerk", "Desk Clerk", "clerk@example.com", "Clerk#2024", UserRole.Cashier))).Value;
        var sara = (await host.SendAsync(new CreateUserCommand("sara", "Sara Khan", "sara@example.com", "Sara#2024", UserRole.Salesman))).Value;
        var journals = (await host.SendAsync(new SaveShopRoleCommand(null, "Journal Clerk", ["Accounts"], ["CanCreateJournalEntry"]))).Value;
        var checker = (await host.SendAsync(new SaveShopRoleCommand(null, "Checker", ["Accounts"], []))).Value;
        Assert.True((await host.SendAsync(new AssignShopRoleCommand(clerk, journals))).IsSuccess);
        Assert.True((await host.SendAsync(new AssignShopRoleCommand(sara, checker))).IsSuccess);
        var options = (await host.SendAsync(new GetCompanyOptionsQuery())).Value;
        // Journals need one level, and its only approvers are holders of the checker role.
        Assert.True((await host.SendAsync(new SaveCompanyOptionsCommand(options with { VoucherApprovalRules =
            [new(VoucherKind.Journal, true, false, [new ApprovalLevel(0m, [ApprovalRules.ShopRole(checker)])], null)] }))).IsSuccess);
        // The checker role is then switched off.
        Assert.True((await host.SendAsync(new SetShopRoleActiveCommand(checker, false))).IsSuccess);

        await host.SignInAsync("clerk", "Clerk#2024");
        var held = await host.SendAsync(new SaveVoucherCommand(null, VoucherKind.Journal, VoucherMode.General, DateTime.Today,
            JournalLines: [new(await Books.AccountAsync(host, "1101001"), 900m, 0m), new(await Books.AccountAsync(host, "3101001"), 0m, 900m)]));
        Assert.True(held.Value.PendingApproval);
        await host.SignInAsync("sara", "Sara#2024");
        // The user holding the switched-off role is no longer an approver for the level.
        Assert.Equal("You aren't an approver for this level.", (await host.SendAsync(new ApproveVoucherCommand(held.Value.VoucherId))).Error);
    }
}
