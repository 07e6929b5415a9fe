/*
 * Checks cheque layouts: a new business has one standard layout, a saved list reads back as given,
 * and invalid layouts are refused without touching what is stored.
 */
using Lornelor.Application.Features.Accounting;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class ChequeLayoutsTests
{
    [Fact]
    public async Task Layouts_are_saved_read_back_and_checked_for_size()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        Assert.Equal("Standard cheque", (await Ok(host.SendAsync(new GetChequeLayoutsQuery()))).Single().Name);

        var layouts = new[] { new ChequeLayout { Name = "HBL" }, new ChequeLayout { Name = "MCB", WidthMm = 180m, FontSize = 12m } };
        Assert.True((await host.SendAsync(new SaveChequeLayoutsCommand(layouts))).IsSuccess);
        // The two saved layouts take the place of the default one.
        Assert.Equal(layouts, await Ok(host.SendAsync(new GetChequeLayoutsQuery())));

        Assert.Contains("name", (await host.SendAsync(new SaveChequeLayoutsCommand([new ChequeLayout { Name = " " }]))).Error);
        // A blank name or a width outside 50 to 300 mm is refused, and a refused save leaves the
        // two stored layouts in place.
        Assert.Contains("50 to 300 mm", (await host.SendAsync(new SaveChequeLayoutsCommand([new ChequeLayout { Name = "X", WidthMm = 20m }]))).Error);
        Assert.Equal(2, (await Ok(host.SendAsync(new GetChequeLayoutsQuery()))).Count);
    }
}
