/*
 * Runs the registered accounting and inventory services against SQLite. Each test starts from a
 * new TestHost that SeedAsync fills with one company, its default chart, one warehouse and one
 * product. Work happens inside host.WithScopeAsync, and the checks read back through a later
 * scope, so they see what was saved. Stock tests go through MoveAsync, which records one movement
 * and saves it in its own scope.
 */
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Lornelor.Domain.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Infrastructure;

/// <summary>The accounting and stock engines as the start registers them, on SQLite.</summary>
public class EngineTests
{
    /// <summary>A company with the standard chart, one warehouse and one product, saved.</summary>
    static async Task<(Guid Company, Guid Warehouse, Guid Product)> SeedAsync(TestHost host,
        ValuationMethod method = ValuationMethod.WeightedAverage) =>
        await host.WithScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<IApplicationDbContext>();
            var company = new Company("Engine Traders", "test", "tester");
            // The valuation method is set before the company is saved; the Fifo test passes
            // ValuationMethod.Fifo here to switch the engine.
            company.SetValuationMethod(method, "tester");
            db.Companies.Add(company);
            await db.SaveChangesAsync("tester");
            // The account codes 1101001 and 4101001 used by the posting tests come from this
            // default chart.
            await sp.GetRequiredService<IAccountingService>().EnsureDefaultAccountsAsync(company.Id, "tester");
            var warehouse = new Warehouse(company.Id, "Main Warehouse", "test", "tester");
            var product = new Product(company.Id, "P-0001", "Widget", "test", "tester");
            db.Warehouses.Add(warehouse);
            db.Products.Add(product);
            await db.SaveChangesAsync("tester");
            return (company.Id, warehouse.Id, product.Id);
        });

    static Task<StockMovementResult> MoveAsync(TestHost host, (Guid Company, Guid Warehouse, Guid Product) s,
        StockTransactionType type, decimal quantity, decimal unitCost, Guid? reference = null) =>
        host.WithScopeAsync(async sp =>
        {
            // A fresh Guid is the document reference unless one is passed, so only calls given the
            // same reference count as the same document. The SaveChangesAsync that follows in the
            // same scope commits the movement.
            var result = await sp.GetRequiredService<IInventoryService>().RecordMovementAsync(s.Company,
                new StockMovementRequest(s.Product, s.Warehouse, type, quantity, unitCost,
                    DocumentReferenceType.StockAdjustment, reference ?? Guid.NewGuid(), "TEST"), "tester");
            await sp.GetRequiredService<IApplicationDbContext>().SaveChangesAsync("tester");
            return result;
        });

    [Fact]
    public async Task Posting_leaves_a_balanced_numbered_entry_and_moves_balances()
    {
        await using var host = new TestHost();
        var s = await SeedAsync(host);

        // A debit of 100 to 1101001 and a credit of 100 to 4101001: JournalLineRequest takes the
        // debit second and the credit third.
        var id = await host.WithScopeAsync(sp => sp.GetRequiredService<IAccountingService>().PostJournalEntryAsync(
            s.Company, DateTime.Today, JournalEntryType.General, "Cash sale",
            [new JournalLineRequest("1101001", 100m), new JournalLineRequest("4101001", 0m, 100m)],
            null, null, null, "tester"));

        await host.WithScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<IApplicationDbContext>();
            var entry = await db.JournalEntries.Include(e => e.Lines).FirstAsync(e => e.Id == id);
            // The first entry of a new company is numbered JE-00001.
            Assert.Equal("JE-00001", entry.EntryNumber);
            Assert.Equal(100m, entry.TotalDebit);
            Assert.Equal(100m, entry.TotalCredit);
            var accounting = sp.GetRequiredService<IAccountingService>();
            Assert.Equal(100m, (await accounting.GetAccountByCodeAsync(s.Company, "1101001")).CurrentBalance);
            // The credited account also reads +100, so CurrentBalance is not a plain
            // debit-minus-credit figure.
            Assert.Equal(100m, (await accounting.GetAccountByCodeAsync(s.Company, "4101001")).CurrentBalance);
            return true;
        });
    }

    [Fact]
    public async Task Unbalanced_entry_is_refused_and_nothing_moves()
    {
        await using var host = new TestHost();
        var s = await SeedAsync(host);

        await host.WithScopeAsync(async sp =>
        {
            var accounting = sp.GetRequiredService<IAccountingService>();
            // Debits of 10 against credits of 9 must throw. Afterwards the cash balance is still 0
            // and no journal entry exists at all.
            await Assert.ThrowsAsync<Lornelor.Domain.Exceptions.BusinessRuleViolationException>(() => accounting.PostJournalEntryAsync(
                s.Company, DateTime.Today, JournalEntryType.General, "Off by one",
                [new JournalLineRequest("1101001", 10m), new JournalLineRequest("4101001", 0m, 9m)],
                null, null, null, "tester"));
            Assert.Equal(0m, (await accounting.GetAccountByCodeAsync(s.Company, "1101001")).CurrentBalance);
            Assert.False(await sp.GetRequiredService<IApplicationDbContext>().JournalEntries.AnyAsync());
            return true;
        });
    }

    [Fact]
    public async Task Weighted_average_moves_ledger_snapshot_and_cost()
    {
        await using var host = new TestHost();
        var s = await SeedAsync(host);

        await MoveAsync(host, s, StockTransactionType.Purchase, 10, 5);
        // Average after the second receipt: (10 × 5 + 10 × 8) / 20 = 130 / 20 = 6.5.
        var received = await MoveAsync(host, s, StockTransactionType.Purchase, 10, 8);
        var sale = Guid.NewGuid();
        var sold = await MoveAsync(host, s, StockTransactionType.Sale, -15, 0, sale);
        // Posting the same sale reference again must return the first ledger entry instead of
        // issuing 15 more. Stock stays at 5, and the ledger holds three rows: two receipts and one
        // sale.
        var repeated = await MoveAsync(host, s, StockTransactionType.Sale, -15, 0, sale);

        Assert.Equal(6.5m, received.AverageCost);
        Assert.Equal(5m, sold.BalanceAfter);
        // The issue cost is 15 × 6.5 = 97.5, and 20 − 15 = 5 remain.
        Assert.Equal(97.5m, sold.IssueCost);
        Assert.Equal(sold.LedgerEntryId, repeated.LedgerEntryId);
        await host.WithScopeAsync(async sp =>
        {
            var inventory = sp.GetRequiredService<IInventoryService>();
            Assert.Equal(5m, await inventory.GetCurrentStockAsync(s.Product, s.Warehouse));
            var snapshot = Assert.Single(await inventory.GetStockByProductAsync(s.Product));
            Assert.Equal(("Main Warehouse", 5m, 6.5m), (snapshot.WarehouseName, snapshot.Quantity, snapshot.AverageCost));
            Assert.Equal(3, await sp.GetRequiredService<IApplicationDbContext>().StockLedgerEntries.CountAsync());
            return true;
        });
    }

    [Fact]
    public async Task Fifo_issues_the_oldest_layers_first()
    {
        await using var host = new TestHost();
        var s = await SeedAsync(host, ValuationMethod.Fifo);

        await MoveAsync(host, s, StockTransactionType.Purchase, 10, 5);
        await MoveAsync(host, s, StockTransactionType.Purchase, 10, 8);
        var sold = await MoveAsync(host, s, StockTransactionType.Sale, -15, 0);

        // FIFO takes all 10 at 5, then 5 of the 10 at 8: 50 + 40 = 90. That leaves one layer of 5
        // at 8.
        Assert.Equal(90m, sold.IssueCost);
        Assert.Equal(5m, sold.BalanceAfter);
        await host.WithScopeAsync(async sp =>
        {
            var layers = await sp.GetRequiredService<IApplicationDbContext>().StockCostLayers
                .Where(l => l.Quantity > 0).ToListAsync();
            var left = Assert.Single(layers);
            Assert.Equal((5m, 8m), (left.Quantity, left.UnitCost));
            return true;
        });
    }

    [Fact]
    public async Task Negative_stock_is_refused_unless_the_company_allows_it()
    {
        await using var host = new TestHost();
        var s = await SeedAsync(host);
        // Only 2 are in stock, so a sale of 3 is refused.
        await MoveAsync(host, s, StockTransactionType.Purchase, 2, 5);

        await Assert.ThrowsAsync<InsufficientStockException>(() =>
            MoveAsync(host, s, StockTransactionType.Sale, -3, 0));

        await host.WithScopeAsync(async sp =>
        {
            var db = sp.GetRequiredService<IApplicationDbContext>();
            var company = await db.Companies.FirstAsync(c => c.Id == s.Company);
            // Negative stock is switched on through the company's settings JSON, not by a flag on
            // the movement.
            company.SetSettings("{\"AllowNegativeStock\":true}", "tester");
            await db.SaveChangesAsync("tester");
            return true;
        });
        var sold = await MoveAsync(host, s, StockTransactionType.Sale, -3, 0);
        // The balance goes from 2 to −1, which also shows that the refused sale left the stock
        // untouched.
        Assert.Equal(-1m, sold.BalanceAfter);
    }
}
