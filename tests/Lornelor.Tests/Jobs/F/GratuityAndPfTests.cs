/*
 * Sets up a gratuity scheme and an opening provision, then checks the gratuity book and ledger. It
 * then turns on a provident fund, enrols Sara with opening balances and pays part of her balance
 * out. Cancelling that payout restores the balances. A later payout made through a final
 * settlement can't be cancelled on its own. Later steps read balances left by earlier ones, so the
 * order is fixed.
 */
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Payroll;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.F.Staff;

namespace Lornelor.Tests.Jobs.F;

public sealed class GratuityAndPfTests
{
    [Fact]
    public async Task Gratuity_book_and_provident_fund_payout()
    {
        await using var host = new TestHost();
        var staff = await OpenAsync(host, joined: new DateTime(2021, 1, 1));
        var asOf = new DateTime(2025, 1, 31);

        // Gratuity: the scheme, an opening provision, the book and the ledger.
        Assert.Contains("Days a year", (await host.SendAsync(new SaveGratuityOptionsCommand(new GratuityOptions { DaysPerYear = 0 }))).Error);
        // Zero days a year was refused just above. These options drive the gratuity figures below.
        Ok(await host.SendAsync(new SaveGratuityOptionsCommand(new GratuityOptions { DaysPerYear = 30, MinYears = 1, RoundUpMonths = 6, MonthlyProvision = false })));
        // A negative opening provision is refused.
        Assert.False((await host.SendAsync(new SetGratuityOpeningCommand(staff.Ali, -1m, asOf))).IsSuccess);
        Ok(await host.SendAsync(new SetGratuityOpeningCommand(staff.Ali, 200_000m, new DateTime(2024, 12, 31))));
        var grat = Ok(await host.SendAsync(new GetGratuityBookQuery(asOf)));
        var ali = grat.Employees.Single(r => r.EmployeeId == staff.Ali);
        // From 2021-01-01 to 2025-01-31 is four whole years and one month, and four years are
        // counted.
        Assert.Equal(4m, ali.CountedYears);
        Assert.Equal(240_000m, ali.Payable);        // 60,000 ÷ 30 × 30 days × 4 years
        Assert.Equal(200_000m, ali.Provided);
        // The opening set on 2024-12-31 is the ledger's only row.
        Assert.Equal(200_000m, Assert.Single(Ok(await host.SendAsync(new GetGratuityLedgerQuery(staff.Ali)))).Balance);

        // Provident fund: the company runs one outside a trust; Sara is enrolled with an opening balance.
        var options = Ok(await host.SendAsync(new GetCompanyOptionsQuery()));
        // Only the Payroll options change; the rest is saved as it was read.
        Ok(await host.SendAsync(new SaveCompanyOptionsCommand(options with { Payroll = options.Payroll with { UsePf = true, PfHeldInTrust = false } })));
        // Enrols Sara with openings of 20,000 for the employee share and 15,000 for the employer
        // share, as the figures after the payout confirm.
        Ok(await host.SendAsync(Payroll(staff.Sara, "Sara Malik", 90_000m, 10_000m, new DateTime(2021, 1, 1),
            extras: new EmployeeExtras(null, null, null, true, 20_000m, 15_000m, new DateTime(2024, 12, 31)))));
        var day = DateTime.Today.AddDays(-1);
        await staff.FundCashAsync(100_000m, day.AddDays(-1));

        // Both shares are zero, so there is nothing to post.
        Assert.Contains("nothing to post", (await host.SendAsync(new PayProvidentFundCommand(staff.Sara, day, 0m, 0m, null, null))).Error);
        // Ali was never enrolled in the fund.
        Assert.Contains("not enrolled", (await host.SendAsync(new PayProvidentFundCommand(staff.Ali, day, 1_000m, 0m, null, null))).Error);
        // Pays out 5,000 of the employee share and 3,000 of the employer share.
        var entry = Ok(await host.SendAsync(new PayProvidentFundCommand(staff.Sara, day, 5_000m, 3_000m, null, "Part withdrawal")));

        var sara = Ok(await host.SendAsync(new GetProvidentFundBookQuery())).Single(r => r.EmployeeId == staff.Sara);
        // 20,000 − 5,000 and 15,000 − 3,000.
        Assert.Equal((15_000m, 12_000m), (sara.BalanceEmployee, sara.BalanceEmployer));
        var ledger = Ok(await host.SendAsync(new GetProvidentFundLedgerQuery(staff.Sara)));
        // 15,000 + 12,000.
        Assert.Equal(27_000m, ledger[^1].Balance);
        var lines = await staff.Read(db => db.JournalEntryLines.Where(l => l.JournalEntryId == entry).ToListAsync());
        // Both shares together leave this account as 8,000 of credits.
        Assert.Equal(8_000m, lines.Where(l => l.AccountCode == "1102001").Sum(l => l.CreditAmount));
        Assert.Equal(8_000m, lines.Where(l => l.AccountName == PayrollAccounts.PfFund).Sum(l => l.DebitAmount));   // both shares leave the fund

        // Cancelling the payout puts the balance back.
        var payout = await staff.Read(db => db.ProvidentFundPayouts.Where(p => p.EmployeeId == staff.Sara).Select(p => p.Id).SingleAsync());
        // Cancelling puts the balance back to 20,000 + 15,000 = 35,000, and this account's net
        // debit returns to 100,000.
        Ok(await host.SendAsync(new CancelProvidentFundPayoutCommand(payout, day)));
        Assert.Equal(35_000m, Ok(await host.SendAsync(new GetProvidentFundBookQuery())).Single(r => r.EmployeeId == staff.Sara).Balance);
        Assert.Equal(0m, await staff.Read(db => db.JournalEntryLines.Where(l => !l.IsDeleted && l.AccountCode == "1102001")
            .SumAsync(l => l.DebitAmount - l.CreditAmount)) - 100_000m);

        // A payout made in a final settlement can't be cancelled on its own, which would reverse the whole settlement entry.
        Ok(await host.SendAsync(new PostFinalSettlementCommand(staff.Sara, day, day, "Resigned", [new("pf", 35_000m)], null, null)));
        // The IsDeleted check leaves out the payout cancelled above, so only the settlement's
        // payout matches.
        var settled = await staff.Read(db => db.ProvidentFundPayouts.Where(p => p.EmployeeId == staff.Sara && !p.IsDeleted).Select(p => p.Id).SingleAsync());
        Assert.Contains("final settlement", (await host.SendAsync(new CancelProvidentFundPayoutCommand(settled, day))).Error);
    }
}
