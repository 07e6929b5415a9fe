/*
 * Tests the company profile, logo, options and document numbering on a freshly signed-up business.
 * A patch changes only the fields it names. The logo's bytes go to IObjectStorage, and the
 * returned key is stored as LogoPath. Options and numbering are checked when saved. The next
 * invoice number is then taken from the saved starting value and raised by one for each invoice.
 */
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Company.Commands;
using Lornelor.Application.Features.Company.Queries;
using Lornelor.Application.Features.Sales;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lornelor.Tests.Jobs.A;

public class CompanyTests
{
    [Fact]
    public async Task Profile_is_patched_and_the_logo_lands_in_object_storage()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();

        Assert.Equal("Test Traders", (await host.SendAsync(new GetCompanyQuery())).Value.Name);
        // Only the named fields are sent, so the business name stays as it was, as the tuple below
        // shows.
        Assert.True((await host.SendAsync(new PatchCompanyCommand(City: "Lahore", Phone: "042-1234567", TradingName: "TT"))).IsSuccess);
        var company = (await host.SendAsync(new GetCompanyQuery())).Value;
        Assert.Equal(("Lahore", "042-1234567", "TT", "Test Traders"), (company.City, company.Phone, company.TradingName, company.Name));

        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4 };
        var logo = await host.SendAsync(new UpdateCompanyLogoCommand(png, "logo.png"));
        Assert.True(logo.IsSuccess, logo.Error);
        // The command's value is the storage key; downloading it in a new scope gives back the
        // same bytes.
        Assert.Equal(png, await host.WithScopeAsync(sp => sp.GetRequiredService<IObjectStorage>().DownloadAsync(logo.Value)));
        Assert.Equal(logo.Value, (await host.SendAsync(new GetCompanyQuery())).Value.LogoPath);
        // An empty byte array is refused whatever the file name.
        Assert.True((await host.SendAsync(new UpdateCompanyLogoCommand([], "empty.png"))).IsFailure);
    }

    [Fact]
    public async Task Options_are_saved_and_checked_and_the_next_invoice_takes_the_next_number()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();

        var options = (await host.SendAsync(new GetCompanyOptionsQuery())).Value;
        // A new business starts with 2 decimal places.
        Assert.Equal(2, options.DecimalPlaces);
        var changed = options with
        {
            DecimalPlaces = 3,
            AllowNegativeStock = true,
            Currencies = [new CurrencyRate { Code = "USD", Name = "US Dollar", Rate = 280m }, new CurrencyRate { Code = "AED", Name = "Dirham", Rate = 76m }],
        };
        var saved = await host.SendAsync(new SaveCompanyOptionsCommand(changed));
        Assert.True(saved.IsSuccess, saved.Error);
        var read = (await host.SendAsync(new GetCompanyOptionsQuery())).Value;
        Assert.Equal((3, true), (read.DecimalPlaces, read.AllowNegativeStock));
        // Currencies come back in the order they were saved, USD then AED.
        Assert.Equal(["USD", "AED"], read.Currencies!.Select(c => c.Code));

        Assert.Equal("Decimal places: use 0 to 4.", (await host.SendAsync(new SaveCompanyOptionsCommand(changed with { DecimalPlaces = 7 }))).Error);
        // Codes are compared ignoring case, so "USD" and "usd" count as the same currency.
        Assert.Equal("A currency is listed twice.", (await host.SendAsync(new SaveCompanyOptionsCommand(changed with
        {
            Currencies = [new CurrencyRate { Code = "USD", Rate = 280m }, new CurrencyRate { Code = "usd", Rate = 281m }],
        }))).Error);
        // A branch series whose Prefix is null is still accepted.
        var noPrefix = await host.SendAsync(new SaveCompanyOptionsCommand(changed with { BranchSeries = new() { ["main"] = new BranchSeries { Prefix = null!, Suffix = "-K" } } }));
        Assert.True(noPrefix.IsSuccess, noPrefix.Error);

        // The arguments are the invoice prefix, digit count and next number, then the purchase
        // prefix and next number, as the check at the end maps them.
        var numbering = await host.SendAsync(new SaveDocumentNumberingCommand("SI-", 5, 42, "PB-", 7));
        Assert.True(numbering.IsSuccess, numbering.Error);
        // "#" is outside the allowed characters, so the prefix is refused.
        Assert.Equal("A prefix can have up to 12 letters, digits and - / . _ only.",
            (await host.SendAsync(new SaveDocumentNumberingCommand("SI#", 5, 1, "PB-", 1))).Error);

        var first = await host.SendAsync(new CreateSalesInvoiceCommand(null, "Walk-in Customer", 1500m, "Repair work"));
        Assert.True(first.IsSuccess, first.Error);
        var second = await host.SendAsync(new CreateSalesInvoiceCommand(null, "Walk-in Customer", 700m, "Spare parts"));
        // Next number 42 padded to 5 digits gives "SI-00042", and the following invoice takes 43.
        Assert.Equal(("SI-00042", "SI-00043"), (first.Value.InvoiceNumber, second.Value.InvoiceNumber));

        var dto = (await host.SendAsync(new GetDocumentNumberingQuery())).Value;
        // The two invoices used 42 and 43, so 44 is next. The purchase counter stays at 7 because
        // no purchase was made.
        Assert.Equal(("SI-", 5, 44, "PB-", 7), (dto.InvoicePrefix, dto.InvoiceDigits, dto.InvoiceNext, dto.PurchasePrefix, dto.PurchaseNext));
    }
}
