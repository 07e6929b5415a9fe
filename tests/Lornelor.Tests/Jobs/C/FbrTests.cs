/*
 * Covers FBR settings, the sandbox test invoice and scenario, and the taxpayer checks. Settings
 * accept only an https address on FBR's own host, and they trim what they store. The sandbox and
 * lookup commands validate their inputs before answering.
 */
using Lornelor.Application.Features.Fbr;
using Xunit;

namespace Lornelor.Tests.Jobs.C;

/// <summary>FBR settings and sandbox tests, taxpayer checks — answered by the FBR stand-in.</summary>
public class FbrTests
{
    /// <summary>
    /// This is the live invoice address saved in both tests.
    /// </summary>
    const string Url = "https://gw.fbr.gov.pk/di_data/v1/di/postinvoicedata";

    [Fact]
    public async Task Settings_save_only_fbr_addresses_and_sandbox_tests_show_fbr_answer()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        // Fresh books have no FBR settings.
        Assert.False((await host.SendAsync(new GetFbrSettingsQuery())).Value.IsConfigured);

        // A plain http address is refused.
        Assert.Equal(FbrAddress.NotAllowedMessage, (await host.SendAsync(new UpdateFbrSettingsCommand("http://gw.fbr.gov.pk/x", "tok"))).Error);
        // A host that only begins with FBR's domain is refused.
        Assert.Equal(FbrAddress.NotAllowedMessage, (await host.SendAsync(new UpdateFbrSettingsCommand("https://fbr.gov.pk.example.com/", "tok"))).Error);
        Assert.True((await host.SendAsync(new UpdateFbrSettingsCommand(" " + Url + " ", " live-token ", "Value"))).IsSuccess);
        Assert.True((await host.SendAsync(new SaveFbrSandboxTokenCommand("sandbox-token"))).IsSuccess);
        var settings = (await host.SendAsync(new GetFbrSettingsQuery())).Value;
        Assert.True(settings.IsConfigured);
        // The stored address comes back without the spaces around it.
        Assert.Equal((Url, "Value", "sandbox-token"), (settings.ApiUrl, settings.PetroleumLevyOn, settings.SandboxToken));

        var sample = await host.SendAsync(new TestFbrSandboxInvoiceCommand("sandbox-token", "Test Traders", "Punjab", "8885801", "Mall Road, Lahore"));
        Assert.True(sample.IsSuccess, sample.Error);
        // The request that was sent carries the number passed in.
        Assert.Contains("8885801", sample.Value.RequestJson);
        Assert.Contains("invoiceNumber", sample.Value.ResponseBody, StringComparison.OrdinalIgnoreCase);
        // A blank seller address is refused.
        Assert.Equal("Seller address is required.",
            (await host.SendAsync(new TestFbrSandboxInvoiceCommand("sandbox-token", "Test Traders", "Punjab", "8885801", " "))).Error);
        var refused = await host.SendAsync(new TestFbrSandboxInvoiceCommand("sandbox-token", "Test Traders", "Punjab", "12345", "Mall Road"));
        Assert.True(refused.IsFailure);
        // A 5-digit number is refused, because it must have 7 or 13 digits.
        Assert.Contains("7 or 13 digits", refused.Error);

        var scenario = await host.SendAsync(new TestFbrSandboxScenarioCommand("sandbox-token", "Test Traders", "Punjab", "8885801", "Mall Road", "SN001"));
        Assert.True(scenario.IsSuccess, scenario.Error);
        // Scenario SN001 is accepted and returns an FBR invoice number.
        Assert.True(scenario.Value.Accepted, scenario.Value.Message);
        Assert.False(string.IsNullOrEmpty(scenario.Value.FbrInvoiceNumber));
    }

    [Fact]
    public async Task Active_taxpayer_and_ntn_checks_answer_from_the_stand_in()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        // Without a saved token, the check fails before anything else.
        Assert.StartsWith("FBR token is not set.", (await host.SendAsync(new CheckActiveTaxpayerQuery("0788762", DateTime.Today))).Error);
        await host.SendAsync(new UpdateFbrSettingsCommand(Url, "live-token"));

        var active = await host.SendAsync(new CheckActiveTaxpayerQuery("0788762", DateTime.Today));
        // The raw answer is parsed into a yes or a no.
        Assert.True(ActiveTaxpayerStatus.Parse(active.Value));
        Assert.False(ActiveTaxpayerStatus.Parse((await host.SendAsync(new CheckActiveTaxpayerQuery("1234567", DateTime.Today))).Value));
        // A blank number is refused.
        Assert.Equal("Enter the customer's NTN or CNIC.", (await host.SendAsync(new CheckActiveTaxpayerQuery("  ", DateTime.Today))).Error);

        Assert.Contains("\"Registered\"", (await host.SendAsync(new CheckCustomerNtnQuery("0788762"))).Value);
        // A 13-digit number is answered as unregistered.
        Assert.Contains("\"Unregistered\"", (await host.SendAsync(new CheckCustomerNtnQuery("3520212345671"))).Value);
    }
}
