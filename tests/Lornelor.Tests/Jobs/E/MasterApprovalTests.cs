/*
 * Checks the approval flow for new master items, where the user signed in on the host decides who
 * each request runs as. A manager's items, whether created one by one or imported from text, wait
 * until an administrator-level user approves or rejects them. The owner's own items skip the wait,
 * and once the company option ApproveNewMasters is switched off, a manager's items skip it too.
 */
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Products;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.E.Shop;

namespace Lornelor.Tests.Jobs.E;

public class MasterApprovalTests
{
    [Fact]
    public async Task A_managers_new_items_wait_and_the_owner_approves_or_rejects_them()
    {
        await using var host = new TestHost();
        var shop = await OpenAsync(host);
        // The manager is created while the owner, who signed up the shop, is still the signed-in
        // user.
        Ok(await host.SendAsync(new CreateUserCommand("mona", "Mona Manager", "mona@example.com", "Start#2024", UserRole.Manager)));

        await host.SignInAsync("mona", "Start#2024");
        var nut = Ok(await host.SendAsync(new CreateProductCommand("N-1", "Nut", CostPrice: 1m, SalePrice: 2m, HsCode: "7318.1600", KeepUnit: true)));
        // The import text holds one data row after its header, so exactly one item is created.
        Assert.Equal(1, Ok(await host.SendAsync(new ImportProductsCommand("Code,Name,Sale Price\nB-1,Bolt,5\n"))).CreatedCount);
        // The manager's view of the waiting list is empty even though both of the manager's items
        // are waiting.
        Assert.Empty(Ok(await host.SendAsync(new GetMastersAwaitingQuery())));
        // A manager cannot decide on items, even ones they entered.
        Assert.Equal("Only an administrator or manager can approve new items and accounts.",
            (await host.SendAsync(new DecideMasterCommand(MasterKind.Item, nut, true))).Error);

        await host.SignInAsync("owner@example.com", "Secret#2024");
        var waiting = Ok(await host.SendAsync(new GetMastersAwaitingQuery()));
        // Both the created and the imported item wait, and each one records who entered it.
        Assert.Equal(["B-1", "N-1"], waiting.Select(w => w.Code).Order());
        Assert.All(waiting, w => Assert.Equal(("mona", "Item"), (w.EnteredBy, w.KindText)));
        var bolt = waiting.Single(w => w.Code == "B-1").Id;

        Ok(await host.SendAsync(new DecideMasterCommand(MasterKind.Item, nut, true)));
        // Passing true approves Nut, and passing false rejects Bolt.
        Ok(await host.SendAsync(new DecideMasterCommand(MasterKind.Item, bolt, false)));
        Assert.Empty(Ok(await host.SendAsync(new GetMastersAwaitingQuery())));
        var states = await shop.Read(db => db.Products.Where(p => p.Id == nut || p.Id == bolt)
            .Select(p => new { p.Code, p.AwaitingApproval, p.IsActive }).OrderBy(p => p.Code).ToListAsync());
        // Rejection leaves AwaitingApproval true but makes the item inactive. Approval clears the
        // flag and leaves the item active.
        Assert.Equal([("B-1", true, false), ("N-1", false, true)], states.Select(s => (s.Code, s.AwaitingApproval, s.IsActive)));
        // Once Nut has been decided, it cannot be decided again.
        Assert.Equal("Nut isn't waiting for approval.", (await host.SendAsync(new DecideMasterCommand(MasterKind.Item, nut, false))).Error);
        Assert.Equal("Item not found.", (await host.SendAsync(new DecideMasterCommand(MasterKind.Item, Guid.NewGuid(), true))).Error);

        // The owner's own items don't wait; with approval switched off, nobody's do.
        var own = Ok(await host.SendAsync(new CreateProductCommand("N-2", "Washer", HsCode: "7318.1600", KeepUnit: true)));
        var options = Ok(await host.SendAsync(new GetCompanyOptionsQuery()));
        // The saved options are a copy of the current ones with only ApproveNewMasters turned off.
        Ok(await host.SendAsync(new SaveCompanyOptionsCommand(options with { Features = options.Features with { ApproveNewMasters = false } })));
        await host.SignInAsync("mona", "Start#2024");
        var free = Ok(await host.SendAsync(new CreateProductCommand("N-3", "Rivet", HsCode: "7318.1600", KeepUnit: true)));
        // Neither the owner's Washer nor the manager's later Rivet is held.
        Assert.Equal(0, await shop.Read(db => db.Products.CountAsync(p => (p.Id == own || p.Id == free) && p.AwaitingApproval)));
    }
}
