/*
 * Checks the FBR reference lookups (sales tax rates, SRO schedules and items, and units for an HS
 * code) after the company profile and FBR settings are saved. Input is validated before any lookup
 * is made. HS-code units are kept, so the later list and info queries report them.
 */
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company.Commands;
using Lornelor.Application.Features.Fbr;
using Lornelor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.C;

/// <summary>FBR reference lists — rates, SRO schedules and items, HS-code units — from the FBR stand-in.</summary>
public class FbrReferenceListsTests
{
    [Fact]
    public async Task Rates_sro_lists_and_hs_units_come_from_fbr()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        // "12" is refused before anything is looked up, because an HS code needs 8 digits.
        Assert.Equal("An HS code has 8 digits, like 1006.3090.", (await host.SendAsync(new GetFbrHsUnitsQuery("12"))).Error);
        var company = await host.WithScopeAsync(sp => sp.GetRequiredService<IApplicationDbContext>().Companies.FirstAsync());
        // Fills the company profile with a street, city, province and country, and leaves the
        // other fields null or at the values given.
        var profile = await host.SendAsync(new UpdateCompanyCommand(company.Id, company.Name, null, null, null, null, null, null, null, null,
            null, null, "Mall Road", null, "Lahore", "Punjab", null, "Pakistan", "PKR", "Rs", 2, 18m, ValuationMethod.WeightedAverage,
            null, 5, null, null, null));
        Assert.True(profile.IsSuccess, profile.Error);
        await host.SendAsync(new UpdateFbrSettingsCommand("https://gw.fbr.gov.pk/di_data/v1/di/postinvoicedata", "live-token"));

        var rates = await host.SendAsync(new GetFbrRatesQuery("Goods at Reduced Rate", DateTime.Today));
        Assert.True(rates.IsSuccess, rates.Error);
        // Rates are ordered by their number rather than as text, because as text "10%" would sort
        // before "5%".
        Assert.Equal(["5%", "10%"], rates.Value.OrderBy(r => decimal.Parse(r.TrimEnd('%'))).ToList());
        var schedules = await host.SendAsync(new GetFbrSroSchedulesQuery("Goods at Reduced Rate", "10%", DateTime.Today));
        Assert.True(schedules.IsSuccess, schedules.Error);
        // Exactly one schedule matches that rate.
        var sro = Assert.Single(schedules.Value);
        Assert.Equal(389, sro.Id);
        var items = (await host.SendAsync(new GetFbrSroItemsQuery(sro.Id, DateTime.Today))).Value;
        Assert.Equal(["70", "81"], items.Select(i => i.Description).Order().ToList());

        var units = await host.SendAsync(new GetFbrHsUnitsQuery("2523.2900"));
        Assert.True(units.IsSuccess, units.Error);
        Assert.Equal(2, units.Value.Units.Count);
        // The code looked up just above is now in the stored list, with a unit containing KG.
        Assert.Contains(Assert.Single((await host.SendAsync(new GetFbrHsUnitsListQuery())).Value).Units, u => u.Contains("KG"));
        // That one code is the only one counted as checked.
        Assert.Equal(1, (await host.SendAsync(new GetFbrHsUnitsInfoQuery())).Value.Checked);
    }
}
