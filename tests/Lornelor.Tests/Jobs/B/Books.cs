/*
 * Helpers shared by the job tests. They unwrap command Results with assertions, build journal
 * lines, post sample journals and read entities straight from the database through a DI scope.
 * Tests wrap host.SendAsync in Ok or Refused, so a wrong outcome fails at the call that caused it,
 * with the returned error as the message.
 */
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Products;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.B;

/// <summary>Shared steps of the job tests in this folder: a signed-up business and a few postings.</summary>
internal static class Books
{
    /// <summary>A day well inside the open books (this month's first, or last month's when that is today).</summary>
    public static DateTime Day => DateTime.Today.AddDays(-3).Date;

    /// <summary>
    /// Awaits the send, asserts success and returns the value; on failure, the Result's Error
    /// becomes the assertion message.
    /// </summary>
    public static async Task<T> Ok<T>(Task<Result<T>> sent)
    {
        var result = await sent;
        Assert.True(result.IsSuccess, result.Error);
        return result.Value;
    }

    /// <summary>
    /// The mirror of Ok: asserts failure and returns the error text, so callers can check its
    /// wording.
    /// </summary>
    public static async Task<string> Refused<T>(Task<Result<T>> sent)
    {
        var result = await sent;
        Assert.True(result.IsFailure, "expected a refusal");
        return result.Error!;
    }

    /// <summary>
    /// A journal line takes a debit and then a credit amount; each helper fills one side and leaves
    /// the other at zero.
    /// </summary>
    public static JournalLineRequest Dr(string code, decimal amount) => new(code, amount, 0m);
    public static JournalLineRequest Cr(string code, decimal amount) => new(code, 0m, amount);

    /// <summary>
    /// Posts a manual journal, asserts it was accepted and returns its id; the caller supplies the
    /// lines, and every use in these tests keeps debits equal to credits.
    /// </summary>
    public static Task<Guid> JournalAsync(TestHost host, DateTime date, string text, params JournalLineRequest[] lines) =>
        Ok(host.SendAsync(new CreateManualJournalCommand(date, text, lines)));

    /// <summary>Capital 1,000 into cash; rent 300 and utilities 100 paid; sales 500 in cash.</summary>
    public static async Task SampleYearAsync(TestHost host, DateTime date)
    {
        // After all three journals, 1101001 is 1,000 - 400 + 500 = 1,100 debit, 4101001 is 500
        // credit, 6101002 is 300 and 6101003 is 100.
        await JournalAsync(host, date, "Capital", Dr("1101001", 1000m), Cr("3101001", 1000m));
        await JournalAsync(host, date, "Rent and utilities", Dr("6101002", 300m), Dr("6101003", 100m), Cr("1101001", 400m));
        await JournalAsync(host, date, "Cash sales", Dr("1101001", 500m), Cr("4101001", 500m));
    }

    /// <summary>A signed-up business with its warehouse, a supplier, a customer and an item ready for FBR.</summary>
    public static async Task<(Guid Warehouse, Guid Supplier, Guid Customer, Guid Tiles)> TradingAsync(TestHost host)
    {
        await host.SignUpAsync();
        // SingleAsync fails unless sign-up created exactly one warehouse.
        var warehouse = await ReadAsync(host, db => db.Warehouses.Select(w => w.Id).SingleAsync());
        var supplier = await Ok(host.SendAsync(new CreateSupplierCommand("S-1", "Acme Supply")));
        var customer = await Ok(host.SendAsync(new CreateCustomerCommand("", "Ali Traders", Phone: "03001234567")));
        // The product's cost price of 100 and sale price of 250 are the figures the trading tests
        // build their invoices on.
        return (warehouse, supplier, customer, await Ok(host.SendAsync(new CreateProductCommand("T-1", "Tiles", CostPrice: 100m, SalePrice: 250m,
            HsCode: "6907.2100", UnitOfMeasure: "Numbers, pieces, units", SaleType: "Goods at Standard Rate (default)"))));
    }

    /// <summary>
    /// Each call resolves the DbContext from a fresh scope, so no tracked entity carries over from
    /// one read to the next.
    /// </summary>
    public static Task<T> ReadAsync<T>(TestHost host, Func<IApplicationDbContext, Task<T>> read) =>
        host.WithScopeAsync(sp => read(sp.GetRequiredService<IApplicationDbContext>()));

    /// <summary>
    /// IgnoreQueryFilters lifts any global filters, and the explicit !IsDeleted check keeps deleted
    /// accounts out; AsNoTracking returns a snapshot, so a balance is read as it stands at the time
    /// of the call.
    /// </summary>
    public static Task<Lornelor.Domain.Entities.ChartOfAccount> AccountAsync(TestHost host, string code) =>
        ReadAsync(host, db => db.ChartOfAccounts.IgnoreQueryFilters().AsNoTracking().SingleAsync(a => a.Code == code && !a.IsDeleted));
}
