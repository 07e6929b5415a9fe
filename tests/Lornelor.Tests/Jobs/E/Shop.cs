/*
 * Builds the shared starting point for these tests. It signs up a trial company through the host,
 * then creates two warehouses, two items and a supplier with the same requests the application
 * serves, and keeps their ids. It also gives helpers that unwrap results, read stored data through
 * a fresh service scope, and measure stock and account balances. Each test should call OpenAsync
 * first, since the helpers read through its host.
 */
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.MasterData;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Products;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.E;

/// <summary>A signed-up trial shop with two warehouses, two items and a supplier, made through the jobs' own requests.</summary>
sealed record Shop(TestHost Host, Guid Main, Guid Branch, Guid Widget, Guid Gadget, Guid Supplier)
{
    /// <summary>
    /// Main is the default warehouse, so requests that name no warehouse put stock there. Widget
    /// costs 10 and sells at 15; Gadget costs 20 and sells at 30.
    /// </summary>
    public static async Task<Shop> OpenAsync(TestHost host)
    {
        await host.SignUpAsync();
        var main = Ok(await host.SendAsync(new CreateWarehouseCommand("Main Store", "MS", IsDefault: true)));
        var branch = Ok(await host.SendAsync(new CreateWarehouseCommand("Branch Store", "BS")));
        var widget = Ok(await host.SendAsync(new CreateProductCommand("W-1", "Widget", CostPrice: 10m, SalePrice: 15m, HsCode: "8536.9090", KeepUnit: true)));
        var gadget = Ok(await host.SendAsync(new CreateProductCommand("G-1", "Gadget", CostPrice: 20m, SalePrice: 30m, HsCode: "8536.9090", KeepUnit: true)));
        var supplier = Ok(await host.SendAsync(new CreateSupplierCommand("S-1", "Acme Supply")));
        return new Shop(host, main, branch, widget, gadget, supplier);
    }

    /// <summary>
    /// The test fails with the result's error text as its message, so a refused request shows why.
    /// </summary>
    public static T Ok<T>(Result<T> result)
    {
        Assert.True(result.IsSuccess, result.Error);
        return result.Value;
    }

    /// <summary>
    /// This is the same check for results that carry no value.
    /// </summary>
    public static void Ok(Result result) => Assert.True(result.IsSuccess, result.Error);

    /// <summary>Reads what was stored.</summary>
    public Task<T> Read<T>(Func<IApplicationDbContext, Task<T>> read) =>
        Host.WithScopeAsync(sp => read(sp.GetRequiredService<IApplicationDbContext>()));

    /// <summary>
    /// A product with no stock row in that warehouse reads as 0, the default decimal.
    /// </summary>
    public Task<decimal> OnHand(Guid product, Guid warehouse) => Read(db => db.ProductStocks
        .Where(s => s.ProductId == product && s.WarehouseId == warehouse && !s.IsDeleted)
        .Select(s => s.Quantity).FirstOrDefaultAsync());

    /// <summary>Debit less credit on one account across every posted entry.</summary>
    public Task<decimal> Net(string account) => Read(async db => (await db.JournalEntryLines
        .Where(l => l.AccountCode == account && !l.IsDeleted)
        .Select(l => new { l.DebitAmount, l.CreditAmount }).ToListAsync()).Sum(l => l.DebitAmount - l.CreditAmount));

    /// <summary>Every journal entry balances.</summary>
    public async Task AssertBooksBalance()
    {
        // The lines are grouped by entry, and each group's debits minus credits must come to zero.
        var sums = await Read(async db => (await db.JournalEntryLines.Where(l => !l.IsDeleted)
            .Select(l => new { l.JournalEntryId, l.DebitAmount, l.CreditAmount }).ToListAsync())
            .GroupBy(l => l.JournalEntryId).Select(g => g.Sum(l => l.DebitAmount - l.CreditAmount)).ToList());
        // The check fails if there are no entries at all, so an empty ledger cannot pass.
        Assert.NotEmpty(sums);
        Assert.All(sums, s => Assert.Equal(0m, s));
    }
}
