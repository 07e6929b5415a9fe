using Lornelor.Application.Features.Accounting;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class ChartSharingTests
{
    // A second business needs a confirmed licence (the trial has none), so only a business
    // outside the caller's group can be named here: every path must turn it away.
    [Fact]
    public async Task Sharing_and_copying_refuse_a_business_the_caller_does_not_manage()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        var stranger = Guid.NewGuid();
        Assert.Empty(await Ok(host.SendAsync(new GetSisterBusinessesQuery())));
        Assert.Contains("Choose another business", await Refused(host.SendAsync(new PreviewChartCopyQuery(stranger))));
        Assert.Contains("Choose another business", await Refused(host.SendAsync(new CopyChartCommand(stranger, IncludeParties: true))));

        var admin = (await Ok(host.SendAsync(new GetChartTreeQuery()))).Single(a => a.Code == "6101");
        var fuel = await Ok(host.SendAsync(new SaveAccountCommand(null, admin.Id, "6101050", "Fuel", false)));
        var shared = await Ok(host.SendAsync(new ShareAccountCommand(fuel, [stranger, stranger])));
        Assert.Equal("You don't manage that business.", shared.Single().Message);
        Assert.Equal("Account not found.", await Refused(host.SendAsync(new ShareAccountCommand(Guid.NewGuid(), [stranger]))));
    }
}
