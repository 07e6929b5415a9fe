/*
 * Walks a supplier through creation, code numbering, editing with an edit stamp, setting a
 * withholding section, listing and deletion. Two suppliers are made, one with a blank code and one
 * with a typed code, to show how codes are filled in, normalised and checked for duplicates. Each
 * later step reads the supplier back by id to confirm the saved values.
 */
using Lornelor.Application.Features.Parties;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class SuppliersTests
{
    [Fact]
    public async Task Suppliers_are_created_coded_edited_listed_and_deleted()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();

        // With no suppliers yet, the next suggested code is the first in the sequence.
        Assert.Equal("SUP-0001", (await host.SendAsync(new GetNextSupplierCodeQuery())).Value);
        // A blank code is replaced by the next sequence code.
        var auto = await host.SendAsync(new CreateSupplierCommand("", "Karachi Mills", Phone: "021-111", CreditLimit: 20000m));
        // The typed code has spaces and lower case, and is stored trimmed and upper-cased, as the
        // read-back below shows.
        var typed = await host.SendAsync(new CreateSupplierCommand(" p-7 ", "Lahore Foods", NTNCNIC: "1234567-8"));
        Assert.True(auto.IsSuccess && typed.IsSuccess, auto.Error + typed.Error);
        // The duplicate check compares normalised codes, so P-7 clashes with the earlier typed
        // one.
        Assert.Equal("Supplier code already exists.", (await host.SendAsync(new CreateSupplierCommand("P-7", "Copy"))).Error);

        var mills = (await host.SendAsync(new GetSupplierByIdQuery(auto.Value))).Value;
        var foods = (await host.SendAsync(new GetSupplierByIdQuery(typed.Value))).Value;
        Assert.Equal(("SUP-0001", "P-7", "1234567-8"), (mills.Code, foods.Code, foods.NTNCNIC));
        // The typed code does not use up a sequence number, so the next suggestion is only the
        // second.
        Assert.Equal("SUP-0002", (await host.SendAsync(new GetNextSupplierCodeQuery())).Value);

        var edit = await host.SendAsync(new UpdateSupplierCommand(mills.Id, mills.Code, "Karachi Flour Mills", mills.Phone, null,
            "SITE", 25000m, true, EditStamp: mills.EditStamp));
        Assert.True(edit.IsSuccess, edit.Error);
        // The edit stamp read before the first update is now stale, so this update fails.
        Assert.True((await host.SendAsync(new UpdateSupplierCommand(mills.Id, mills.Code, "Stale", null, null, null, null, true,
            EditStamp: mills.EditStamp))).IsFailure);
        Assert.True((await host.SendAsync(new SetSupplierPaymentTaxCommand(mills.Id, "153(1)(a)", null))).IsSuccess);
        mills = (await host.SendAsync(new GetSupplierByIdQuery(mills.Id))).Value;
        Assert.Equal(("Karachi Flour Mills", 25000m, "153(1)(a)"), (mills.Name, mills.CreditLimit, mills.WithholdingSection));

        Assert.Equal(new[] { "Karachi Flour Mills", "Lahore Foods" }, (await host.SendAsync(new GetSuppliersQuery())).Value.Select(s => s.Name));
        Assert.True((await host.SendAsync(new DeleteSupplierCommand(foods.Id))).IsSuccess);
        // After deletion, reading the supplier by id returns not found.
        Assert.Equal("Supplier not found.", (await host.SendAsync(new GetSupplierByIdQuery(foods.Id))).Error);
        Assert.Single((await host.SendAsync(new GetSuppliersQuery())).Value);
    }
}
