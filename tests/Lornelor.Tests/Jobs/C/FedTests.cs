/*
 * Checks FED set per unit on products, the month's annex built from issued sales, and posting and
 * reversing that annex as one journal entry. Each step goes through host.SendAsync and reads
 * either the result's Error or its Value, so the order matters: rates come before invoices, the
 * annex is read before posting, and posting comes before the reversal. The Payable helper reads
 * the account balance straight from the journal lines to show what each post and reversal leaves
 * behind.
 */
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Fbr;
using Lornelor.Domain.Enums;
using Lornelor.Tests.Jobs.D;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.C;

/// <summary>FED per unit on products, the month's Annex-E from the sales, and its posting and reversal.</summary>
public class FedTests
{
    [Fact]
    public async Task Fed_annex_counts_issued_sales_and_posts_once_per_month()
    {
        await using var shop = await SalesShop.OpenAsync();
        var host = shop.Host;
        var month = DateTime.Today;
        // A negative rate and an unknown product are each refused with their own message, and
        // posting before any rate is set fails.
        Assert.Equal("FED a unit can't be below zero.", (await host.SendAsync(new SetProductFedCommand(shop.Tea, -1m, null))).Error);
        Assert.Equal("Product not found.", (await host.SendAsync(new SetProductFedCommand(Guid.NewGuid(), 1m, null))).Error);
        Assert.StartsWith("No FED for", (await host.SendAsync(new PostFedForMonthCommand(month))).Error);
        Assert.True((await host.SendAsync(new SetProductFedCommand(shop.Tea, 2.5m, "Tea (FED)"))).IsSuccess);
        // A blank description (" ") falls back to the product's name, which is why sugar shows as
        // "Sugar Bag" in the annex while tea keeps "Tea (FED)".
        Assert.True((await host.SendAsync(new SetProductFedCommand(shop.Sugar, 1.25m, " "))).IsSuccess);

        // An issued invoice counts (10 tea, 5 sugar); a draft does not.
        SalesShop.Ok(await shop.Send(shop.Invoice()));
        SalesShop.Ok(await shop.Send(shop.Invoice(draft: true)));
        var annex = (await host.SendAsync(new GetFedAnnexQuery(month))).Value;
        // Tea gives 10 × 2.5 = 25; sugar's 5 × 1.25 = 6.25 is expected as 6, so the total is 25 +
        // 6 = 31, with nothing posted yet.
        Assert.Equal([("Sugar Bag", 5m, 6m), ("Tea (FED)", 10m, 25m)], annex.Lines.Select(l => (l.Description, l.Quantity, l.Fed)).ToList());
        Assert.Equal((31m, (Guid?)null), (annex.TotalFed, annex.PostedEntryId));

        // Sums credit minus debit over undeleted lines on one account, so the balance rises with a
        // post and falls back with a reversal whether that reversal deletes lines or offsets them.
        Task<decimal> Payable() => host.WithScopeAsync(sp => sp.GetRequiredService<IApplicationDbContext>().JournalEntryLines
            .Where(l => l.AccountCode == "2102003" && !l.IsDeleted).SumAsync(l => l.CreditAmount - l.DebitAmount));
        Assert.Equal(31m, (await host.SendAsync(new PostFedForMonthCommand(month))).Value);
        Assert.Equal(31m, await Payable());
        var entry = (await host.SendAsync(new GetFedAnnexQuery(month))).Value.PostedEntryId;
        Assert.NotNull(entry);
        var sides = await host.WithScopeAsync(sp => sp.GetRequiredService<IApplicationDbContext>().JournalEntryLines
            .Where(l => l.JournalEntryId == entry).Select(l => new { l.DebitAmount, l.CreditAmount }).ToListAsync());
        // The posted entry balances, with 31 debited and 31 credited.
        Assert.Equal((31m, 31m), (sides.Sum(l => l.DebitAmount), sides.Sum(l => l.CreditAmount)));
        // A second post for the same month is refused while the first stands.
        Assert.EndsWith("is posted already. Cancel it to post again.", (await host.SendAsync(new PostFedForMonthCommand(month))).Error);

        // A manager sees the accounts but may not post to them, so the reversal is refused.
        SalesShop.Ok(await shop.Send(new CreateUserCommand("mona", "Mona Manager", "mona@example.com", "Start#2024", UserRole.Manager)));
        await host.SignInAsync("mona", "Start#2024");
        Assert.Equal("You do not have permission to post FED.", (await host.SendAsync(new PostFedForMonthCommand(month, Reverse: true))).Error);
        // Signing back in as the owner is needed before the reversal, or it would be refused as
        // the manager's was.
        await host.SignInAsync("owner@example.com", "Secret#2024");

        // A reversal returns 0, clears the payable and unlinks the entry from the annex, and a
        // second reversal then finds nothing posted.
        Assert.Equal(0m, (await host.SendAsync(new PostFedForMonthCommand(month, Reverse: true))).Value);
        Assert.Equal(0m, await Payable());
        Assert.Null((await host.SendAsync(new GetFedAnnexQuery(month))).Value.PostedEntryId);
        Assert.EndsWith("isn't posted.", (await host.SendAsync(new PostFedForMonthCommand(month, Reverse: true))).Error);
    }
}
