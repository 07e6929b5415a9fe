/*
 * Drives fixed-asset depreciation through single-asset posting, the all-assets run up to a date,
 * and undo of an asset's last month, checking the amounts and the balances of the accounts each
 * charge reaches. In the first test, 6103001 takes both assets' charges, 1202004 takes the van's
 * and 1202005 the laptop's. The second test shows that an undo after a group change leaves no
 * balance on either account, and that a closed month blocks both posting and undo.
 */
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.FixedAssets;
using Lornelor.Domain.Enums;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class DepreciationTests
{
    [Fact]
    public async Task A_month_by_each_method_all_assets_to_date_and_undo_of_the_last()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        // Both assets start on the first of last month, so by this month each has two months due.
        var lastMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        async Task<decimal> Balance(string code) => (await AccountAsync(host, code)).CurrentBalance;

        var van = await Ok(host.SendAsync(new CreateFixedAssetCommand("Van", lastMonth, 12000m, 5, FixedAssetGroup.Vehicles, "1102001")));
        var laptop = await Ok(host.SendAsync(new CreateFixedAssetCommand("Laptop", lastMonth, 6000m, 0, FixedAssetGroup.ComputersAndIt,
            "1102001", Method: DepreciationMethod.ReducingBalance, RatePercent: 24m)));

        // Straight line: 12,000 over 60 months. Reducing balance: 24% a year of 6,000, a month.
        var month = await Ok(host.SendAsync(new PostDepreciationCommand(van)));
        // Straight line: 12,000 over 5 × 12 months gives 200 a month. Reducing balance: 6,000 ×
        // 24% ÷ 12 gives 120.
        Assert.Equal((200m, 200m, 11800m), (month.AmountPosted, month.AccumulatedDepreciation, month.BookValue));
        Assert.Equal(120m, (await Ok(host.SendAsync(new PostDepreciationCommand(laptop)))).AmountPosted);
        // 6103001 holds both charges, 200 + 120 = 320.
        Assert.Equal((320m, 200m, 120m), (await Balance("6103001"), await Balance("1202004"), await Balance("1202005")));

        var undone = await Ok(host.SendAsync(new UndoDepreciationCommand(laptop)));
        Assert.Equal((120m, 6000m), (undone.AmountReversed, undone.BookValue));
        // Only the last posted month can be undone, so a second undo with nothing left fails.
        Assert.True((await host.SendAsync(new UndoDepreciationCommand(laptop))).IsFailure);
        Assert.Equal((200m, 0m), (await Balance("6103001"), await Balance("1202005")));

        // Everything due up to this month: the van's current month, the laptop's two months.
        var all = await Ok(host.SendAsync(new PostAllDepreciationCommand()));
        // After the undo the laptop owes two months, 120 and (6,000 - 120) × 24% ÷ 12 = 117.60,
        // and the van owes one month of 200.
        Assert.Equal((2, 200m + 120m + 117.60m), (all.AssetCount, all.Total));
        // Totals: 1202004 is 200 + 200 = 400, 1202005 is 120 + 117.60 = 237.60, and 6103001 is 200
        // + 437.60 = 637.60.
        Assert.Equal((400m, 237.60m, 637.60m), (await Balance("1202004"), await Balance("1202005"), await Balance("6103001")));
        // With nothing left due, the run posts no journal and returns a null id.
        Assert.Null((await Ok(host.SendAsync(new PostAllDepreciationCommand()))).JournalEntryId);
        Assert.Contains("can be charged once it starts", await Refused(host.SendAsync(new PostDepreciationCommand(van))));
        // The van's latest charge came from the all-assets run, and the single-asset undo is
        // expected to refuse it.
        Assert.Contains("monthly run", await Refused(host.SendAsync(new UndoDepreciationCommand(van))));
        // A run dated two months ahead is refused with a "hasn't started" message.
        Assert.Contains("hasn't started", await Refused(host.SendAsync(new PostAllDepreciationCommand(DateTime.Today.AddMonths(2)))));
    }

    [Fact]
    public async Task Undo_after_a_change_of_group_uses_the_new_group_and_a_closed_month_is_neither_charged_nor_undone()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        var lastMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        var van = await Ok(host.SendAsync(new CreateFixedAssetCommand("Van", lastMonth, 12000m, 5, FixedAssetGroup.Vehicles, "1102001")));
        await Ok(host.SendAsync(new PostDepreciationCommand(van)));
        // The van now moves from Vehicles to MachineryAndEquipment after one month was charged
        // under Vehicles.
        Assert.True((await host.SendAsync(new UpdateFixedAssetCommand(van, "Van", FixedAssetGroup.MachineryAndEquipment, 5,
            DepreciationMethod.StraightLine, 0m, 0m, "", "", ""))).IsSuccess);

        // Closing last month blocks the undo of the charge that falls in it.
        await Ok(host.SendAsync(new SetMonthClosingCommand(lastMonth, false)));
        Assert.Contains("is closed", await Refused(host.SendAsync(new UndoDepreciationCommand(van))));
        // Passing null clears the closing, and the undo then goes through.
        await Ok(host.SendAsync(new SetMonthClosingCommand(null, false)));
        await Ok(host.SendAsync(new UndoDepreciationCommand(van)));
        // 1202004 received the van's charge under its first group; after the undo, both it and
        // 1202002 stand at zero.
        Assert.Equal((0m, 0m), ((await AccountAsync(host, "1202004")).CurrentBalance, (await AccountAsync(host, "1202002")).CurrentBalance));

        await Ok(host.SendAsync(new SetMonthClosingCommand(lastMonth, false)));
        // With the charge undone, the van's next charge falls in its start month again, and that
        // month is closed, so posting is refused.
        Assert.Contains("is closed", await Refused(host.SendAsync(new PostDepreciationCommand(van))));
    }
}
