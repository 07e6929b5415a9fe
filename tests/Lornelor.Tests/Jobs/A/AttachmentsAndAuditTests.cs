/*
 * Tests attachments on a sales invoice and the audit and document trails, each test on its own
 * in-process TestHost with a freshly signed-up business. The first test adds, refuses, lists,
 * reads back and deletes files on one invoice. The second records user, invoice and document
 * events, then filters the audit trail by module, action, text and date. It also checks that one
 * invoice's document trail shows its creation, print and share events.
 */
using System.Text;
using Lornelor.Application.Features.Attachments;
using Lornelor.Application.Features.Audit;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Sales;
using Lornelor.Domain.Enums;
using Xunit;

namespace Lornelor.Tests.Jobs.A;

public class AttachmentsAndAuditTests
{
    [Fact]
    public async Task Files_are_attached_to_an_invoice_read_back_and_deleted()
    {
        // `await using` disposes the host when the test ends; every command below runs in the
        // session that sign-up opens.
        await using var host = new TestHost();
        await host.SignUpAsync();
        var invoice = (await host.SendAsync(new CreateSalesInvoiceCommand(null, "Walk-in Customer", 1500m, "Repair work"))).Value;

        var receipt = Encoding.UTF8.GetBytes("Delivery receipt, signed.");
        // These bytes are sent under a .pdf name with a content type and accepted. Sent again
        // under an .exe name with no type, they are refused, so that refusal comes from the name
        // or type rather than the content.
        var pdf = new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D, 1, 2, 3 };
        var first = await host.SendAsync(new AddAttachmentCommand(AttachmentEntityType.SalesInvoice, invoice.Id, "receipt.txt", "text/plain", receipt, "Signed"));
        Assert.True(first.IsSuccess, first.Error);
        var second = await host.SendAsync(new AddAttachmentCommand(AttachmentEntityType.SalesInvoice, invoice.Id, "order.pdf", "application/pdf", pdf));
        Assert.True(second.IsSuccess, second.Error);
        Assert.True((await host.SendAsync(new AddAttachmentCommand(AttachmentEntityType.SalesInvoice, invoice.Id, "tool.exe", null, pdf))).IsFailure);
        // An empty array gets its own error, even under an extension that is otherwise accepted.
        Assert.Equal("The file is empty.", (await host.SendAsync(new AddAttachmentCommand(AttachmentEntityType.SalesInvoice, invoice.Id, "x.pdf", null, []))).Error);

        var list = (await host.SendAsync(new GetAttachmentsQuery(AttachmentEntityType.SalesInvoice, invoice.Id))).Value;
        // Order() sorts the names so the check doesn't depend on the order the query returns them.
        Assert.Equal(["order.pdf", "receipt.txt"], list.Select(a => a.FileName).Order());
        // The stored size is the byte count of the UTF-8 encoded text, found by the id the first
        // add returned.
        Assert.Equal(receipt.Length, list.Single(a => a.Id == first.Value).FileSizeBytes);

        var content = (await host.SendAsync(new GetAttachmentContentQuery(first.Value))).Value;
        Assert.Equal("receipt.txt", content.FileName);
        Assert.Equal(receipt, content.Data);

        Assert.True((await host.SendAsync(new DeleteAttachmentCommand(first.Value))).IsSuccess);
        // After the delete one attachment is left, and asking for the deleted one's content
        // reports it missing.
        Assert.Single((await host.SendAsync(new GetAttachmentsQuery(AttachmentEntityType.SalesInvoice, invoice.Id))).Value);
        Assert.Equal("Attachment not found.", (await host.SendAsync(new GetAttachmentContentQuery(first.Value))).Error);
    }

    [Fact]
    public async Task Audit_and_document_trail_list_the_actions_just_taken()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        // Creating a user writes an audit entry under the UserManagement module, which the module
        // filter below relies on.
        await host.SendAsync(new CreateUserCommand(null, "Sara Khan", "sara@example.com", "Start#2024", UserRole.Salesman));
        var invoice = (await host.SendAsync(new CreateSalesInvoiceCommand(null, "Walk-in Customer", 1500m, "Repair work"))).Value;
        // The last argument picks the event: true gives a Printed entry "<number> printed", and
        // false gives one the document trail ends with "downloaded or shared".
        Assert.True((await host.SendAsync(new RecordDocumentEventCommand(invoice.Id, "SalesInvoice", invoice.InvoiceNumber, true))).IsSuccess);
        await host.SendAsync(new RecordDocumentEventCommand(invoice.Id, "SalesInvoice", invoice.InvoiceNumber, false));

        var all = (await host.SendAsync(new GetAuditTrailQuery())).Value;
        // The unfiltered trail holds the sign-in made by SignUpAsync, worded with the business's
        // name.
        Assert.Contains(all.Items, e => e.Description.Contains("signed in to 'Test Traders'"));
        var users = (await host.SendAsync(new GetAuditTrailQuery(Module: "UserManagement"))).Value;
        Assert.Contains(users.Items, e => e.Description.Contains("sara") && e.ActionValue == AuditAction.Create);
        Assert.All(users.Items, e => Assert.Equal("UserManagement", e.Module));
        var printed = (await host.SendAsync(new GetAuditTrailQuery(Action: AuditAction.Printed))).Value;
        // Only one print event was recorded, so the Printed filter must yield exactly one entry.
        Assert.Equal($"{invoice.InvoiceNumber} printed", Assert.Single(printed.Items).Description);
        Assert.Empty((await host.SendAsync(new GetAuditTrailQuery(Search: "no such words here"))).Value.Items);
        // A start date of tomorrow leaves out everything recorded today, so the list is empty.
        Assert.Empty((await host.SendAsync(new GetAuditTrailQuery(FromDate: DateTime.Today.AddDays(1)))).Value.Items);

        var options = (await host.SendAsync(new GetAuditTrailFilterOptionsQuery())).Value;
        Assert.Contains(options.Modules, m => m.Name == "Documents");

        // The document trail joins the invoice's own creation ("Entered <number>") with the two
        // recorded events.
        var trail = (await host.SendAsync(new GetDocumentTrailQuery(invoice.Id))).Value;
        Assert.Contains(trail, t => t.What == $"Entered {invoice.InvoiceNumber}");
        Assert.Contains(trail, t => t.What.EndsWith($"{invoice.InvoiceNumber} printed"));
        Assert.Contains(trail, t => t.What.EndsWith("downloaded or shared"));
    }
}
