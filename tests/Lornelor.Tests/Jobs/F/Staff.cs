/*
 * Builds a trial business with two employees on the payroll and gives the tests helpers. OpenAsync
 * signs the host up and creates Ali and Sara. It then saves a payroll for each, so it must run
 * before any other helper sends a request. FundCashAsync posts balanced capital into cash and bank
 * and hands back the cash account's id. The Ok overloads turn a failed Result into an assertion
 * that carries the request's error. Read runs a query against the stored data inside a fresh scope
 * of the host.
 */
using Lornelor.Application.Common;
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Payroll;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.F;

/// <summary>A signed-up trial business with two employees on the payroll, made through the jobs' own requests.</summary>
sealed record Staff(TestHost Host, Guid Ali, Guid Sara)
{
    public static async Task<Staff> OpenAsync(TestHost host, DateTime? joined = null)
    {
        await host.SignUpAsync();
        var ali = Ok(await host.SendAsync(new CreateEmployeeCommand("E-01", "Ali Khan", "Clerk", 60_000m)));
        var sara = Ok(await host.SendAsync(new CreateEmployeeCommand("E-02", "Sara Malik", "Manager", 90_000m)));
        // Without a joined date, both payrolls start on one fixed default date.
        var on = joined ?? new DateTime(2020, 1, 1);
        Ok(await host.SendAsync(Payroll(ali, "Ali Khan", 60_000m, 0m, on)));
        Ok(await host.SendAsync(Payroll(sara, "Sara Malik", 90_000m, 10_000m, on)));
        return new Staff(host, ali, sara);
    }

    /// <summary>
    /// Both income tax and EOBI are off, and both trailing amounts are 0. Callers turn a flag on
    /// with a `with` copy, as the salary test does for EOBI.
    /// </summary>
    public static SaveEmployeePayrollCommand Payroll(Guid id, string name, decimal basic, decimal allowances, DateTime joined,
        IReadOnlyList<EmployeePayItem>? items = null, EmployeeExtras? extras = null) =>
        new(id, name, null, basic, allowances, null, joined, IncomeTaxApplies: false, EobiApplies: false,
            null, 0m, 0m, Items: items, Extras: extras);

    /// <summary>Capital paid into cash in hand and the main bank, so payments from them pass the cash check; returns the cash account's id.</summary>
    public async Task<Guid> FundCashAsync(decimal amount, DateTime date)
    {
        // Cash and bank are each debited by the amount, and capital is credited with twice it. For
        // example, 500,000 debits 500,000 twice and credits 1,000,000, so the entry balances.
        Ok(await Host.SendAsync(new CreateManualJournalCommand(date, "Capital",
            [new JournalLineRequest("1101001", amount, 0m), new JournalLineRequest("1102001", amount, 0m), new JournalLineRequest("3101001", 0m, 2 * amount)])));
        return await Read(db => Task.FromResult(db.ChartOfAccounts.Single(a => a.Code == "1101001").Id));
    }

    public static T Ok<T>(Result<T> result)
    {
        // On failure, the request's error becomes the assertion message, so a broken setup step
        // shows why it failed.
        Assert.True(result.IsSuccess, result.Error);
        return result.Value;
    }

    public static void Ok(Result result) => Assert.True(result.IsSuccess, result.Error);

    /// <summary>Reads what was stored.</summary>
    public Task<T> Read<T>(Func<IApplicationDbContext, Task<T>> read) =>
        Host.WithScopeAsync(sp => read(sp.GetRequiredService<IApplicationDbContext>()));
}
