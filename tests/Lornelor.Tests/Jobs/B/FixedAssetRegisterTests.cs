/*
 * Walks fixed assets through their whole life and checks the ledger accounts after each step.
 * Assets are created with and without a funding account, and bad input is refused. An asset is
 * then regrouped, moved, serviced, deleted and disposed of. The listing, the trial balance and the
 * schedule's depreciation rates are checked at the end.
 */
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.FixedAssets;
using Lornelor.Domain.Enums;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class FixedAssetRegisterTests
{
    [Fact]
    public async Task Assets_are_booked_edited_moved_serviced_removed_and_disposed_with_gain_or_loss()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        // The purchase date is the first day of the previous month, worked out from today.
        var bought = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        // Reads an account's current balance by its code.
        async Task<decimal> Balance(string code) => (await AccountAsync(host, code)).CurrentBalance;

        var van = await Ok(host.SendAsync(new CreateFixedAssetCommand("Delivery van", bought, 12000m, 5, FixedAssetGroup.Vehicles, "1102001", Location: "Depot")));
        var laptop = await Ok(host.SendAsync(new CreateFixedAssetCommand("Laptop", bought, 3000m, 0, FixedAssetGroup.ComputersAndIt, Method: DepreciationMethod.ReducingBalance, RatePercent: 30m)));
        var chair = await Ok(host.SendAsync(new CreateFixedAssetCommand("Chair", Day, 500m, 5, FixedAssetGroup.FurnitureAndFixtures, "1101001")));
        // A residual value equal to the cost of 100 is refused.
        Assert.Contains("residual", await Refused(host.SendAsync(new CreateFixedAssetCommand("Bad", Day, 100m, 5, ResidualValue: 100m))));
        // Funding from 1103001 is refused until a supplier is chosen.
        Assert.Contains("choose the supplier", await Refused(host.SendAsync(new CreateFixedAssetCommand("Bad", Day, 100m, 5, FundingAccountCode: "1103001"))));
        // The van's 12,000 sits on 1201004 against a credit on its funding account 1102001. The
        // laptop, created with no funding account, shows 3,000 on both 1201005 and 3101005.
        Assert.Equal((12000m, -12000m, 3000m, 3000m), (await Balance("1201004"), await Balance("1102001"), await Balance("1201005"), await Balance("3101005")));

        // A change of group moves the cost between the class accounts.
        Assert.True((await host.SendAsync(new UpdateFixedAssetCommand(van, "Delivery van", FixedAssetGroup.MachineryAndEquipment, 5,
            DepreciationMethod.StraightLine, 0m, 0m, "Depot", "Sales", "Ali"))).IsSuccess);
        // Moving the van into MachineryAndEquipment takes the whole 12,000 off 1201004 and puts it
        // on 1201002.
        Assert.Equal((0m, 12000m), (await Balance("1201004"), await Balance("1201002")));
        Assert.True((await host.SendAsync(new TransferFixedAssetCommand(van, "Branch", "Sales", "Bilal"))).IsSuccess);
        var listed = (await Ok(host.SendAsync(new GetFixedAssetsQuery()))).Single(a => a.Id == van);
        // The transfer changes location and custodian but keeps the group. Monthly depreciation is
        // 12,000 / (5 × 12) = 200.
        Assert.Equal(("Branch", "Bilal", FixedAssetGroup.MachineryAndEquipment, 200m), (listed.Location, listed.Custodian, listed.Group, listed.MonthlyDepreciation));

        await Ok(host.SendAsync(new AddFixedAssetMaintenanceCommand(van, Day, "Oil change", 250m, PaidFromAccountCode: "1101001")));
        await Ok(host.SendAsync(new AddFixedAssetMaintenanceCommand(van, Day, "Wash")));
        var service = await Ok(host.SendAsync(new GetFixedAssetMaintenanceQuery(van)));
        // Only the service with a paid-from account is posted. Ordering by description puts "Oil
        // change" before "Wash".
        Assert.Equal([true, false], service.OrderBy(s => s.Description).Select(s => s.Posted));
        Assert.Equal(250m, await Balance("6101006"));

        Assert.True((await host.SendAsync(new DeleteFixedAssetCommand(chair))).IsSuccess);
        // Deleting the chair reverses its 500 on 1201003 and on cash. That leaves cash at -250
        // from the oil change, which the + 250 cancels.
        Assert.Equal((0m, 0m), (await Balance("1201003"), await Balance("1101001") + 250m));
        // The van cannot be deleted once a paid service has been booked against it.
        Assert.Contains("paid service", (await host.SendAsync(new DeleteFixedAssetCommand(van))).Error);

        Assert.Contains("Choose where", await Refused(host.SendAsync(new DisposeFixedAssetCommand(van, Day, 100m))));
        // The laptop, sold for 3,500 against a cost of 3,000, gives a gain of 500.
        Assert.Equal(500m, (await Ok(host.SendAsync(new DisposeFixedAssetCommand(laptop, Day, 3500m, "1101001")))).GainOrLoss);
        // The van, sold for 10,000 against 12,000, gives a loss of 2,000.
        Assert.Equal(-2000m, (await Ok(host.SendAsync(new DisposeFixedAssetCommand(van, Day, 10000m, "1102001")))).GainOrLoss);
        // The gain lands on 4201002 and the loss on 6103003, and the disposal empties the van's
        // class account 1201002.
        Assert.Equal((500m, 2000m, 0m), (await Balance("4201002"), await Balance("6103003"), await Balance("1201002")));
        Assert.Contains("already been disposed", await Refused(host.SendAsync(new DisposeFixedAssetCommand(van, Day))));
        Assert.Empty(await Ok(host.SendAsync(new GetFixedAssetsQuery())));
        // Disposed assets appear only when asked for. The chair was deleted, so two remain.
        Assert.Equal(2, (await Ok(host.SendAsync(new GetFixedAssetsQuery(IncludeDisposed: true)))).Count);
        var tb = await Ok(host.SendAsync(new GetTrialBalanceQuery()));
        Assert.Equal(tb.Sum(l => l.Debit), tb.Sum(l => l.Credit));
        // The schedule's rate: 100 / life for straight line, the set rate for reducing balance.
        var schedule = await Ok(host.SendAsync(new GetFinancialReportQuery(FinancialReportKind.FixedAssetSchedule, null, Day)));
        // The van's rate is 100 / 5 = 20, and the laptop keeps its set 30 under reducing balance.
        Assert.Equal([20m, 30m], new[] { "1201002", "1201005" }.Select(c => schedule.Rows.First(r => r.Code == c).Values[4]));
    }
}
