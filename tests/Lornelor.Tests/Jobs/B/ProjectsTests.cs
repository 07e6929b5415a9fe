/*
 * Checks that projects total their income, costs and profit. The first test tags journal lines to
 * a project's cost centre and reads the totals back. It also checks the refusals for a duplicate
 * code, negative amounts, an unknown invoice and an unknown project. The second links a real sales
 * invoice and purchase bill by number and checks the rules on double links. It then unlinks the
 * invoice, moves it to another project and voids it, checking the totals after each step.
 */
using Lornelor.Application.Features.Accounting;
using Lornelor.Application.Features.Products;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Entities;
using Xunit;
using static Lornelor.Tests.Jobs.B.Books;

namespace Lornelor.Tests.Jobs.B;

public class ProjectsTests
{
    [Fact]
    public async Task A_project_opens_its_cost_centre_and_reports_the_lines_tagged_to_it()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        var id = await Ok(host.SendAsync(new SaveProjectCommand(null, "P-1", "Shop fit-out", null, 5000m, 2000m, Day, null, ProjectStatus.Active, null)));
        // A second project with the code P-1 is refused.
        Assert.Contains("there already", await Refused(host.SendAsync(new SaveProjectCommand(null, "P-1", "Again", null, 0m, 0m, null, null, ProjectStatus.Planned, null))));
        // A negative amount is refused.
        Assert.Contains("below zero", await Refused(host.SendAsync(new SaveProjectCommand(null, "P-2", "Bad", null, -1m, 0m, null, null, ProjectStatus.Planned, null))));

        // Each project exposes the id of its cost centre, which journal lines are tagged with
        // below.
        var centre = (await Ok(host.SendAsync(new GetProjectsQuery()))).Single().CostCentreId;
        // Only the expense and income lines carry the centre. The 2,500 cash debit balances them
        // (1,500 + 2,500 = 4,000) but is not counted on the project.
        await JournalAsync(host, Day, "Fit-out",
            new("6101099", 1500m, 0m, null, centre), new("4101002", 0m, 4000m, null, centre), Dr("1101001", 2500m));

        await Ok(host.SendAsync(new SaveProjectCommand(id, "P-1", "Shop fit-out", null, 5000m, 2000m, Day, null, ProjectStatus.Completed, "done")));
        var project = (await Ok(host.SendAsync(new GetProjectsQuery()))).Single();
        // Profit is 4,000 - 1,500 = 2,500. The 75 percent is costs of 1,500 over the 2,000 passed
        // as the sixth argument.
        Assert.Equal((ProjectStatus.Completed, 4000m, 1500m, 2500m, 75m), (project.Status, project.Income, project.Costs, project.Profit, project.BudgetUsedPercent));

        // A number that matches no sales invoice is refused.
        Assert.StartsWith("No sales invoice", (await host.SendAsync(new LinkProjectDocumentCommand(id, "Sales invoice", "INV-404"))).Error);
        // An unknown project id is refused.
        Assert.Equal("Project not found.", (await host.SendAsync(new LinkProjectDocumentCommand(Guid.NewGuid(), "Sales invoice", "INV-1"))).Error);
    }

    [Fact]
    public async Task A_real_invoice_and_bill_link_onto_one_project_only()
    {
        await using var host = new TestHost();
        var (warehouse, supplier, customer, tiles) = await TradingAsync(host);
        var glue = await Ok(host.SendAsync(new CreateProductCommand("G-1", "Glue", CostPrice: 40m, SalePrice: 50m, HsCode: "3506.1000", UnitOfMeasure: "KG", SaleType: "Goods at Standard Rate (default)")));
        var bill = await Ok(host.SendAsync(new CreatePurchaseInvoiceCommand(supplier,
            [new DocumentLineInput(tiles, 10m, 100m), new DocumentLineInput(glue, 5m, 40m)], WarehouseId: warehouse)));
        var invoice = await Ok(host.SendAsync(new CreateFullSalesInvoiceCommand(customer, warehouse,
            [new DocumentLineInput(tiles, 4m, 250m), new DocumentLineInput(glue, 2m, 50m)], DiscountAmount: 100m)));
        var id = await Ok(host.SendAsync(new SaveProjectCommand(null, "P-1", "Shop fit-out", customer, 5000m, 2000m, Day, null, ProjectStatus.Active, null)));
        var other = await Ok(host.SendAsync(new SaveProjectCommand(null, "P-2", "Store room", null, 0m, 0m, Day, null, ProjectStatus.Active, null)));

        Assert.True((await host.SendAsync(new LinkProjectDocumentCommand(id, ProjectDocument.SalesInvoice, invoice.InvoiceNumber))).IsSuccess);
        // The bill number is padded with spaces and still links, so the number is trimmed before
        // the match.
        Assert.True((await host.SendAsync(new LinkProjectDocumentCommand(id, ProjectDocument.PurchaseBill, $" {bill.DocumentNumber} "))).IsSuccess);
        // Linking the same bill again to the same project is refused.
        Assert.Equal($"{bill.DocumentNumber} is on this project already.", (await host.SendAsync(new LinkProjectDocumentCommand(id, ProjectDocument.PurchaseBill, bill.DocumentNumber))).Error);
        // An invoice already on P-1 cannot also go on P-2.
        Assert.Equal($"{invoice.InvoiceNumber} is on project P-1.", (await host.SendAsync(new LinkProjectDocumentCommand(other, ProjectDocument.SalesInvoice, invoice.InvoiceNumber))).Error);

        // Income is the invoice less its discount (1,100 - 100); cost is the bill's 1,200.
        var project = (await Ok(host.SendAsync(new GetProjectsQuery()))).Single(p => p.Id == id);
        Assert.Equal((1000m, 1200m, -200m), (project.Income, project.Costs, project.Profit));
        Assert.Equal(new[] { bill.Id, invoice.Id }.Order(), project.Documents.Select(d => d.Id).Order());

        // Unlinking with the number in lower case still finds the invoice, so the match ignores
        // case.
        Assert.True((await host.SendAsync(new LinkProjectDocumentCommand(id, ProjectDocument.SalesInvoice, invoice.InvoiceNumber.ToLowerInvariant(), Unlink: true))).IsSuccess);
        project = (await Ok(host.SendAsync(new GetProjectsQuery()))).Single(p => p.Id == id);
        Assert.Equal((0m, 1200m, ProjectDocument.PurchaseBill), (project.Income, project.Costs, project.Documents.Single().Kind));
        // Once the invoice is unlinked, the other project can take it.
        Assert.True((await host.SendAsync(new LinkProjectDocumentCommand(other, ProjectDocument.SalesInvoice, invoice.InvoiceNumber))).IsSuccess);

        // A voided invoice no longer counts on its project.
        await Ok(host.SendAsync(new VoidSalesInvoiceCommand(invoice.Id)));
        project = (await Ok(host.SendAsync(new GetProjectsQuery()))).Single(p => p.Id == other);
        // Voiding the invoice removes both its income and its document entry from the project it
        // sits on.
        Assert.Equal((0m, 0), (project.Income, project.Documents.Count));
    }
}
