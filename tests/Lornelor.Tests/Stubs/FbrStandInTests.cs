/*
 * Checks the FBR integration as the test host wires it: sandbox invoice posting with numbered
 * responses and refusal of a non-invoice body, then active-taxpayer checks and HS code unit
 * lookups once the settings are saved.
 */
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Fbr;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Stubs;

public class FbrStandInTests
{
    [Fact]
    public async Task Sandbox_invoice_gets_the_stand_ins_number_and_a_body_that_is_not_an_invoice_is_refused()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();

        // Two identical requests are sent so the test can show each call receives the next number
        // in sequence.
        var first = await host.SendAsync(new TestFbrSandboxInvoiceCommand("sandbox-token", "Company 8", "Sindh", "8885801", "Karachi"));
        var second = await host.SendAsync(new TestFbrSandboxInvoiceCommand("sandbox-token", "Company 8", "Sindh", "8885801", "Karachi"));
        // The service is called directly within a scope, with a JSON array as the body, to reach
        // its check that the body is an invoice.
        var refused = await host.WithScopeAsync(sp => sp.GetRequiredService<IFbrInvoiceService>()
            .PostInvoiceToUrlAsync(FbrSettingKeys.SandboxUrlSuggestion, "sandbox-token", "[1, 2]"));

        Assert.True(first.IsSuccess, first.IsFailure ? first.Error : null);
        Assert.Contains("\"invoiceNumber\":\"8885801DI202505100001\"", first.Value.ResponseBody);
        Assert.Contains("8885801DI202505100002", second.Value.ResponseBody);
        Assert.True(refused.IsFailure);
        Assert.Contains("not an invoice", refused.Error);
    }

    [Fact]
    public async Task Taxpayer_status_and_hs_units_come_from_the_stand_ins_table()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        // The settings are saved first, since the queries below read them.
        var saved = await host.SendAsync(new UpdateFbrSettingsCommand(FbrSettingKeys.SandboxUrlSuggestion, "api-token"));
        Assert.True(saved.IsSuccess, saved.IsFailure ? saved.Error : null);

        var active = await host.SendAsync(new CheckActiveTaxpayerQuery("2046004", DateTime.Today));
        var inactive = await host.SendAsync(new CheckActiveTaxpayerQuery("1234567", DateTime.Today));
        var units = await host.SendAsync(new GetFbrHsUnitsQuery("25232900"));
        var list = await host.SendAsync(new GetFbrHsUnitsListQuery());

        // Parse turns each status response into a flag: true for the active number and false for
        // the other.
        Assert.True(ActiveTaxpayerStatus.Parse(active.Value));
        Assert.False(ActiveTaxpayerStatus.Parse(inactive.Value));
        // The HS code is queried without dots, while the full list holds codes in dotted form.
        Assert.Equal(["KG", "MT"], units.Value.Units);
        Assert.Contains(list.Value, r => r.HsCode == "2523.2900");
    }
}
