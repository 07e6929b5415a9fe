/*
 * Follows a load sheet through its life (saving it, recording deliveries, closing, reopening,
 * editing and cancelling) and checks which invoices each step locks or frees. Invoice a is 10 pens
 * and 2 ink bottles (200) and b is 5 pens and 1 bottle (100), both made by GSeed.SellAsync. The
 * second test shows that voiding an invoice removes it from an open sheet.
 */
using Lornelor.Application.Features.Distribution;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Entities;
using Xunit;

namespace Lornelor.Tests.Jobs.G;

public class LoadSheetsTests
{
    [Fact]
    public async Task Load_sheet_takes_invoices_out_and_closes_with_deliveries()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        var a = await s.SellAsync(host, DateTime.Today);
        var b = await s.SellAsync(host, DateTime.Today, 5, 1);
        var van = GSeed.Ok(await host.SendAsync(new SaveVehicleCommand(null, "LEA-1", "Van", "Akram", "", null, null)));
        var today = DateTime.Today;

        // Both of today's invoices are free to load.
        var loadable = (await host.SendAsync(new GetLoadableInvoicesQuery(today, today))).Value;
        Assert.Equal(new[] { a.Id, b.Id }.Order(), loadable.Select(i => i.Id).Order());
        Assert.Equal("Tick the invoices going out on this load.",
            (await host.SendAsync(new SaveLoadSheetCommand(null, today, van, null, null, "Akram", null, []))).Error);

        // a is listed twice but the sheet holds two invoices, so duplicate ids collapse.
        var id = GSeed.Ok(await host.SendAsync(new SaveLoadSheetCommand(null, today, van, null, null, "Akram", "Morning run", [a.Id, b.Id, a.Id])));
        // Both invoices are now on the sheet, so none are loadable.
        Assert.Empty((await host.SendAsync(new GetLoadableInvoicesQuery(today, today))).Value);
        Assert.Equal($"Invoice {a.InvoiceNumber} is on another load sheet already.",
            (await host.SendAsync(new SaveLoadSheetCommand(null, today, van, null, null, null, null, [a.Id]))).Error);
        Assert.Equal("This vehicle is out on a load sheet. Close the load sheet first.",
            (await host.SendAsync(new DeleteDistributionItemCommand(van, IsVehicle: true))).Error);

        var sheet = (await host.SendAsync(new GetLoadSheetQuery(id))).Value;
        // The vehicle text ends with the description, so its last word is "Van".
        Assert.Equal((LoadSheetStatus.Out, "Van", 2), (sheet.Status, sheet.Vehicle.Split(' ').Last(), sheet.Invoices.Count));
        // Items add up across invoices: 10 + 5 pens at 10 is 150, and 2 + 1 bottles at 50 is 150.
        Assert.Equal(new[] { ("Blue Pen", 15m, 150m), ("Ink Bottle", 3m, 150m) }, sheet.Items.Select(i => (i.Name, i.Quantity, i.Value)));

        // A partial save keeps the pending one; closing with one still pending is refused.
        Assert.True((await host.SendAsync(new CloseLoadSheetCommand(id, [new LoadDeliveryInput(a.Id, DeliveryStatus.Delivered, " ok ", null)], Close: false))).IsSuccess);
        // Close is left at its default; with no inputs, b is still pending after the partial save,
        // so the close is refused.
        Assert.Equal("Say how each invoice was delivered before closing the load sheet.",
            (await host.SendAsync(new CloseLoadSheetCommand(id, []))).Error);
        // Recording b as not delivered leaves nothing pending, so this close succeeds.
        Assert.True((await host.SendAsync(new CloseLoadSheetCommand(id, [new LoadDeliveryInput(b.Id, DeliveryStatus.NotDelivered, "shop shut", null)]))).IsSuccess);
        Assert.True((await host.SendAsync(new SetLoadTransfersCommand(id, "TR-1", "TR-2"))).IsSuccess);

        var summary = (await host.SendAsync(new GetLoadSheetsQuery(today, today))).Value.Single();
        // A closed sheet reads "Back", with an amount of 200 + 100; one invoice was delivered and
        // the not-delivered one counts as returned.
        Assert.Equal(("Back", 2, 300m, 1, 1), (summary.StatusText, summary.Invoices, summary.Amount, summary.Delivered, summary.Returned));
        sheet = (await host.SendAsync(new GetLoadSheetQuery(id))).Value;
        // The delivery note was trimmed.
        Assert.Equal(("ok", "TR-1", "TR-2"), (sheet.Invoices.Single(i => i.InvoiceId == a.Id).Note, sheet.OutTransferNumber, sheet.BackTransferNumber));
        Assert.NotNull(sheet.ClosedOn);

        // Reopened it is out again and can be edited; cancelled it lets its invoices go.
        Assert.True((await host.SendAsync(new ChangeLoadSheetCommand(id, Cancel: false))).IsSuccess);
        // The first call reopened the sheet, so a second reopen finds it out and refuses.
        Assert.Equal("Only a closed load sheet can be reopened.", (await host.SendAsync(new ChangeLoadSheetCommand(id, Cancel: false))).Error);
        // Saving the reopened sheet with only a drops b, which becomes loadable again.
        Assert.True((await host.SendAsync(new SaveLoadSheetCommand(id, today, van, null, null, "Akram", null, [a.Id]))).IsSuccess);
        Assert.Single((await host.SendAsync(new GetLoadableInvoicesQuery(today, today))).Value);
        Assert.True((await host.SendAsync(new ChangeLoadSheetCommand(id, Cancel: true))).IsSuccess);
        // Cancelling frees a as well, so both are loadable.
        Assert.Equal(2, (await host.SendAsync(new GetLoadableInvoicesQuery(today, today))).Value.Count);
    }

    [Fact]
    public async Task Voiding_an_invoice_on_an_open_load_sheet_takes_it_off_the_sheet()
    {
        await using var host = new TestHost();
        var s = await GSeed.CreateAsync(host);
        var a = await s.SellAsync(host, DateTime.Today);
        var b = await s.SellAsync(host, DateTime.Today, 5, 1);
        var id = GSeed.Ok(await host.SendAsync(new SaveLoadSheetCommand(null, DateTime.Today, null, null, null, null, null, [a.Id, b.Id])));

        // Voiding b drops it from the open sheet, leaving a and its 200.
        Assert.True((await host.SendAsync(new VoidSalesInvoiceCommand(b.Id, "wrong shop"))).IsSuccess);
        var sheet = (await host.SendAsync(new GetLoadSheetQuery(id))).Value;
        Assert.Equal((a.Id, 200m), (sheet.Invoices.Single().InvoiceId, sheet.Amount));
    }
}
