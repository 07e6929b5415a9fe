/*
 * Builds the starting data for sales tests and gives helpers over it. OpenAsync starts a TestHost,
 * signs up, reads the one warehouse, creates a customer and two products with opening stock, and
 * returns them in a record that owns the host and disposes it. Ok unwraps results and fails the
 * test with the result's error. The read helpers each run in a fresh scope against the
 * application's database context: stock in the shop's warehouse, a customer's balance, and net
 * debit per account over a document's journal entries. Invoice builds a two-line invoice whose
 * goods come to 2000.
 */
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Products;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.D;

/// <summary>A signed-up shop with its main warehouse, one customer and two stocked items
/// (tea: 50 at 60, sugar: 20 at 150), the ground the sales jobs start from.</summary>
internal sealed record SalesShop(TestHost Host, Guid Warehouse, Guid Customer, Guid Tea, Guid Sugar) : IAsyncDisposable
{
    /// <summary>
    /// Optional settings go straight to the TestHost.
    /// </summary>
    public static async Task<SalesShop> OpenAsync(Dictionary<string, string?>? settings = null)
    {
        var host = new TestHost(settings);
        await host.SignUpAsync();
        // SingleAsync throws unless sign-up left exactly one warehouse.
        var warehouse = await host.WithScopeAsync(sp => sp.GetRequiredService<IApplicationDbContext>().Warehouses.Select(w => w.Id).SingleAsync());
        var customer = Ok(await host.SendAsync(new CreateCustomerCommand("", "Ali Traders", Phone: "03001234567")));
        var tea = Ok(await host.SendAsync(new CreateProductCommand("", "Green Tea Box", Barcode: "8964000111", HsCode: "0902.1000", UnitOfMeasure: "Numbers, pieces, units", SaleType: "Goods at Standard Rate (default)", CostPrice: 60, SalePrice: 100,
            OpeningWarehouseId: warehouse, OpeningQuantity: 50, OpeningUnitCost: 60)));
        var sugar = Ok(await host.SendAsync(new CreateProductCommand("", "Sugar Bag", HsCode: "1701.9990", UnitOfMeasure: "KG", SaleType: "Goods at Standard Rate (default)", CostPrice: 150, SalePrice: 200,
            OpeningWarehouseId: warehouse, OpeningQuantity: 20, OpeningUnitCost: 150)));
        return new SalesShop(host, warehouse, customer, tea, sugar);
    }

    /// <summary>
    /// On failure the assertion message is the result's error; Value is returned only on success.
    /// </summary>
    public static T Ok<T>(Result<T> result)
    {
        Assert.True(result.IsSuccess, result.Error);
        return result.Value;
    }

    public static void Ok(Result result) => Assert.True(result.IsSuccess, result.Error);

    public Task<T> Send<T>(MediatR.IRequest<T> request) => Host.SendAsync(request);

    /// <summary>Changes the company's settings the way Company Settings saves them.</summary>
    public async Task SetFeaturesAsync(Func<FeatureOptions, FeatureOptions> change)
    {
        // Reads the current options and saves them back whole with only Features changed, so other
        // settings keep their values.
        var options = Ok(await Send(new GetCompanyOptionsQuery()));
        Ok(await Send(new SaveCompanyOptionsCommand(options with { Features = change(options.Features) })));
    }

    /// <summary>
    /// Each call opens a new scope, so each read gets its own context.
    /// </summary>
    public Task<T> Db<T>(Func<IApplicationDbContext, Task<T>> read) =>
        Host.WithScopeAsync(sp => read(sp.GetRequiredService<IApplicationDbContext>()));

    /// <summary>
    /// Sums every stock row for the product in the shop's warehouse only.
    /// </summary>
    public Task<decimal> StockAsync(Guid product) =>
        Db(db => db.ProductStocks.Where(s => s.ProductId == product && s.WarehouseId == Warehouse).SumAsync(s => s.Quantity));

    /// <summary>
    /// Defaults to the shop's customer; SingleAsync throws if the id isn't found.
    /// </summary>
    public Task<decimal> BalanceAsync(Guid? customer = null) =>
        Db(db => db.Customers.Where(c => c.Id == (customer ?? Customer)).Select(c => c.OutstandingBalance).SingleAsync());

    /// <summary>Net debit (debit - credit) per account code over the entries a document posted.</summary>
    public Task<Dictionary<string, decimal>> BooksAsync(Guid referenceId) => Db(async db =>
    {
        // Entry ids are read first, then the lines belonging to those entries.
        var ids = await db.JournalEntries.Where(e => e.ReferenceId == referenceId).Select(e => e.Id).ToListAsync();
        var lines = await db.JournalEntryLines.Where(l => ids.Contains(l.JournalEntryId)).ToListAsync();
        // Lines are grouped by account code; for example, a document that credits 250 to an
        // account yields -250 for it.
        return lines.GroupBy(l => l.AccountCode).ToDictionary(g => g.Key, g => g.Sum(l => l.DebitAmount - l.CreditAmount));
    });

    /// <summary>Two lines: 10 tea at 100 and 5 sugar at 200, on account.</summary>
    public CreateFullSalesInvoiceCommand Invoice(decimal discountPercent = 0, decimal taxPercent = 0, bool draft = false) =>
        new(Customer, Warehouse, [new DocumentLineInput(Tea, 10, 100), new DocumentLineInput(Sugar, 5, 200)],
            SalesTaxPercent: taxPercent, DiscountPercent: discountPercent, SaveAsDraft: draft);

    /// <summary>
    /// Disposing the shop disposes its host.
    /// </summary>
    public ValueTask DisposeAsync() => Host.DisposeAsync();
}
