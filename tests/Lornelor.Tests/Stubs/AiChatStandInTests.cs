/*
 * Registers two customers and two products, then checks that a typed prompt is turned into a sales
 * invoice draft naming the right customer with one line for each item mentioned.
 */
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Products;
using Lornelor.Application.Features.Sales;
using Xunit;

namespace Lornelor.Tests.Stubs;

public class AiChatStandInTests
{
    [Fact]
    public async Task Typed_prompt_becomes_a_draft_for_the_named_customer_and_items()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        foreach (var made in new[]
                 {
                     await host.SendAsync(new CreateCustomerCommand("C001", "Ali Traders")),
                     await host.SendAsync(new CreateCustomerCommand("C002", "Bilal Store")),
                     await host.SendAsync(new CreateProductCommand("P001", "Tea", SalePrice: 450m, HsCode: "0902.3000")),
                     await host.SendAsync(new CreateProductCommand("P002", "Sugar", SalePrice: 150m, HsCode: "1701.9910")),
                 })
            Assert.True(made.IsSuccess, made.Error);

        // The prompt names two of the products and one customer; the draft result carries a
        // message describing what it found.
        var draft = await host.SendAsync(new CreateInvoiceDraftFromPromptCommand("2 boxes of tea and 3 sugar at 140 for Bilal Store"));

        Assert.True(draft.IsSuccess, draft.IsFailure ? draft.Error : null);
        // Two lines means both products were matched from the prompt.
        Assert.Contains("for Bilal Store: 2 line(s)", draft.Value.Message);
    }
}
