/*
 * Checks item units against the units FBR gives for each HS code, first as a report and then as a
 * background update. The check refuses to run until an FBR token is saved; after that it sorts
 * each item into one outcome and leaves stored units unchanged. The update is started and then
 * polled until its status has a finish time, and it changes only the item that has a single
 * possible unit. A second check and the starter's notification then confirm what the update did.
 */
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Fbr;
using Lornelor.Application.Features.Products;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.C;

/// <summary>Items' units checked against FBR's HS-code units, and corrected by the background update.</summary>
public class ItemFbrUnitsTests
{
    [Fact]
    public async Task Check_reports_each_item_and_the_background_update_fixes_the_one_unit_cases()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        async Task<Guid> Item(string name, string hs, string unit) =>
            (await host.SendAsync(new CreateProductCommand("", name, HsCode: hs, UnitOfMeasure: unit, KeepUnit: true))).Value;
        // The four items cover one outcome each: rice has a single FBR unit that differs from its
        // own, cement has two, milk already matches, and the odd HS code gets no units back.
        var rice = await Item("A Rice", "1006.3090", "Numbers, pieces, units");
        var cement = await Item("B Cement", "2523.2900", "Numbers, pieces, units");
        var milk = await Item("C Milk", "04011000", "Liter");
        var odd = await Item("D Odd", "9999.1234", "KG");

        Assert.StartsWith("no FBR token is saved", (await host.SendAsync(new CheckItemFbrUnitsCommand())).Error);
        await host.SendAsync(new UpdateFbrSettingsCommand("https://gw.fbr.gov.pk/di_data/v1/di/postinvoicedata", "live-token"));

        var report = (await host.SendAsync(new CheckItemFbrUnitsCommand())).Value;
        // Four items are checked: rice and cement are wrong, milk is already right and the odd
        // code is not checked. Nothing is fixed, because the check only reports.
        Assert.Equal((4, 2, 0, 1, 1), (report.Checked, report.Wrong, report.Fixed, report.NotChecked, report.AlreadyRight));
        var rows = report.Rows.ToDictionary(r => r.ProductId);
        Assert.Equal("KG", rows[rice].NewUnit);
        Assert.StartsWith("Will be fixed:", rows[rice].Note);
        Assert.Equal("FBR takes KG or MT: choose one on the item.", rows[cement].Note);
        Assert.Null(rows[cement].NewUnit);
        Assert.StartsWith("Already as per FBR (Liter)", rows[milk].Note);
        Assert.StartsWith("FBR gave no units for HS code 9999.1234", rows[odd].Note);
        var unitOf = (Guid id) => host.WithScopeAsync(sp => sp.GetRequiredService<IApplicationDbContext>().Products
            .Where(p => p.Id == id).Select(p => new { p.UnitOfMeasure, p.SecondUnit }).FirstAsync());
        // The report left the stored unit as it was entered.
        Assert.Equal("Numbers, pieces, units", (await unitOf(rice)).UnitOfMeasure);

        Assert.StartsWith("Updating FBR units in the background", (await host.SendAsync(new StartItemFbrUnitsUpdateCommand())).Value);
        var status = (await host.SendAsync(new GetItemFbrUnitsUpdateQuery())).Value;
        // Polls up to 300 times at 100 ms, about 30 seconds, stopping as soon as FinishedAt is
        // set.
        for (var tries = 0; tries < 300 && status.FinishedAt is null; tries++)
        {
            await Task.Delay(100);
            status = (await host.SendAsync(new GetItemFbrUnitsUpdateQuery())).Value;
        }
        Assert.Null(status.Error);
        // Wrong still counts both items that were found wrong; only rice, with one possible unit,
        // is fixed.
        Assert.Equal((1, 2), (status.Report!.Fixed, status.Report.Wrong));
        Assert.StartsWith("FBR units updated: 1 of 4 item(s) corrected. 1 already as per FBR. 1 still need you", status.Summary);
        // KG may be stored as either the main unit or the second unit, so either is accepted.
        Assert.Contains("KG", new[] { (await unitOf(rice)).UnitOfMeasure, (await unitOf(rice)).SecondUnit });
        Assert.Equal("Numbers, pieces, units", (await unitOf(cement)).UnitOfMeasure);

        // Rechecked, the fixed item now reads as FBR's.
        var again = (await host.SendAsync(new CheckItemFbrUnitsCommand())).Value;
        // Milk and now rice read as right; cement still needs a choice.
        Assert.Equal((2, 1), (again.AlreadyRight, again.Wrong));
        // The starter is told when it's done (saved just after the status is finished).
        var told = 0;
        // The delay sits in the loop's iterator, so each try counts first and then waits, for at
        // most 50 tries.
        for (var tries = 0; tries < 50 && told == 0; tries++, await Task.Delay(100))
            told = await host.WithScopeAsync(sp => sp.GetRequiredService<IApplicationDbContext>().UserNotifications.CountAsync(n => n.Title == "FBR units updated"));
        Assert.Equal(1, told);
    }
}
