using Lornelor.Application.Features.Currencies;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class ExchangeDifferencesTests
{
    [Fact]
    public async Task Nothing_in_foreign_currency_gives_no_rows_and_an_empty_pick_is_refused()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        var rates = new Dictionary<string, decimal> { ["USD"] = 280m, ["EUR"] = 0m };
        Assert.Empty(await Ok(host.SendAsync(new GetExchangeDifferencesQuery(Day, rates))));
        Assert.Contains("Tick the lines", await Refused(host.SendAsync(new PostExchangeDifferencesCommand(Day, [], rates))));
        Assert.Empty(await Ok(host.SendAsync(new GetExchangeAdjustmentsQuery(Day.AddMonths(-1), Day))));
    }
}
