/*
 * Runs several document features through the shop: the invoice design settings, printable sales
 * and purchase documents with their totals, the print batch, emailing a document's PDF, global
 * search, and turning a typed sentence into a draft invoice. SmtpCatcher listens on a loopback
 * port the OS picks and answers the SMTP dialogue for one client. It hands back every line it
 * read, so the mail test can check the recipient, the subject and the attachment text.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lornelor.Application.Features.Invoicing;
using Lornelor.Application.Features.Parties;
using Lornelor.Application.Features.Printing;
using Lornelor.Application.Features.Purchases;
using Lornelor.Application.Features.Sales;
using Lornelor.Application.Features.Search;
using Lornelor.Application.Features.Verification;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static Lornelor.Tests.Jobs.D.SalesShop;

namespace Lornelor.Tests.Jobs.D;

public class DocumentsTests
{
    [Fact]
    public async Task Design_is_saved_and_sales_and_purchase_documents_come_back_with_their_totals()
    {
        await using var shop = await OpenAsync();
        var design = Ok(await shop.Send(new GetInvoiceDesignQuery()));
        // The design is copied with `with`, so fields other than bank, IBAN and terms keep their
        // stored values.
        Ok(await shop.Send(new UpdateInvoiceDesignCommand(design with { BankName = "Meezan Bank", Iban = "PK36MEZN0001", Terms = "Goods once sold are not returned." })));
        Assert.Equal(("Meezan Bank", "PK36MEZN0001"), (Ok(await shop.Send(new GetInvoiceDesignQuery())).BankName, Ok(await shop.Send(new GetInvoiceDesignQuery())).Iban));

        // Subtotal 2000 less the 10% discount of 200 gives 1800; 18% tax on that is 324, for a
        // total of 2124.
        var invoice = Ok(await shop.Send(shop.Invoice(discountPercent: 10, taxPercent: 18)));
        var doc = Ok(await shop.Send(new GetSalesInvoiceDocumentQuery(invoice.Id)));
        Assert.Equal((InvoiceDocumentKind.Sales, invoice.InvoiceNumber, "Ali Traders"), (doc.Kind, doc.DocumentNumber, doc.Party.Name));
        Assert.Equal((2000m, 200m, 324m, 2124m, 2), (doc.SubTotal, doc.DiscountAmount, doc.TaxAmount, doc.TotalAmount, doc.Lines.Count));
        // Nothing has been received yet, so the whole total is due.
        Assert.Equal(2124m, doc.BalanceDue);
        // An unknown invoice id gives a failure, not an empty document.
        Assert.False((await shop.Send(new GetSalesInvoiceDocumentQuery(Guid.NewGuid()))).IsSuccess);

        var supplier = Ok(await shop.Send(new CreateSupplierCommand("", "Tea Growers")));
        // 10 × 60 + 2 × 150 = 900.
        var bill = Ok(await shop.Send(new CreatePurchaseInvoiceCommand(supplier, [new DocumentLineInput(shop.Tea, 10, 60), new DocumentLineInput(shop.Sugar, 2, 150)], WarehouseId: shop.Warehouse)));
        var billDoc = Ok(await shop.Send(new GetPurchaseInvoiceDocumentQuery(bill.Id)));
        Assert.Equal((InvoiceDocumentKind.Purchase, "Tea Growers", 900m), (billDoc.Kind, billDoc.Party.Name, billDoc.TotalAmount));
    }

    [Fact]
    public async Task Print_batch_gathers_invoices_and_a_document_is_mailed_with_its_pdf()
    {
        await using var shop = await OpenAsync();
        var first = Ok(await shop.Send(shop.Invoice()));
        var second = Ok(await shop.Send(shop.Invoice()));
        Ok(await shop.Send(new VoidSalesInvoiceCommand(second.Id)));
        // The voided second invoice is left out of the default batch and comes back only with
        // IncludeCancelled.
        Assert.Equal([first.InvoiceNumber], Ok(await shop.Send(new GetPrintBatchQuery(PrintBatchKind.SalesInvoices))).Select(i => i.Number));
        Assert.Equal(2, Ok(await shop.Send(new GetPrintBatchQuery(PrintBatchKind.SalesInvoices, IncludeCancelled: true))).Count);

        // The catcher must be listening before its port is saved into the email settings.
        using var catcher = new SmtpCatcher();
        Ok(await shop.Send(new SaveEmailSettingsCommand("127.0.0.1", catcher.Port, false, "", "", "shop@example.com")));
        var pdf = Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4 test invoice"));
        // The payload is not a PDF, so the send is refused before any mail goes out.
        Assert.StartsWith("Only the document's PDF", (await shop.Send(new EmailDocumentCommand(first.Id, "Invoice", "", "ali@example.com", "inv.pdf",
            Convert.ToBase64String(Encoding.ASCII.GetBytes("hello"))))).Error);
        Ok(await shop.Send(new EmailDocumentCommand(first.Id, "Invoice", "", "ali@example.com", "INV 1.pdf", pdf)));
        var mail = await catcher.MessageAsync();
        Assert.Contains("RCPT TO:<ali@example.com>", mail);
        Assert.Contains($"Subject: Invoice {first.InvoiceNumber}", mail);
        // The attachment travels Base64-encoded, so the test searches for the encoded form of the
        // PDF bytes, not the raw text.
        Assert.Contains("JVBERi0xLjQgdGVzdCBpbnZvaWNl", mail);
        Assert.Contains("INV 1.pdf", mail);
    }

    [Fact]
    public async Task Global_search_finds_parties_products_and_invoices_by_text_and_amount()
    {
        await using var shop = await OpenAsync();
        // 7 × 111 = 777 gives the invoice a total that the amount search can match.
        var invoice = Ok(await shop.Send(shop.Invoice() with { Lines = [new DocumentLineInput(shop.Tea, 7, 111)] }));
        Ok(await shop.Send(new CreateSupplierCommand("", "Alpine Packers")));

        // "ali" matches both the customer Ali Traders and its invoice.
        var byName = Ok(await shop.Send(new GlobalSearchQuery("ali")));
        Assert.Contains(byName, h => h.Kind == SearchHitKind.Customer && h.Id == shop.Customer);
        Assert.Contains(byName, h => h.Kind == SearchHitKind.SalesInvoice && h.Id == invoice.Id);
        Assert.Contains(Ok(await shop.Send(new GlobalSearchQuery("alpine"))), h => h.Kind == SearchHitKind.Supplier);
        Assert.Contains(Ok(await shop.Send(new GlobalSearchQuery("green tea"))), h => h.Kind == SearchHitKind.Product && h.Id == shop.Tea);
        Assert.Contains(Ok(await shop.Send(new GlobalSearchQuery("777"))), h => h.Kind == SearchHitKind.SalesInvoice && h.Amount == 777m);
        // A one-letter query returns no hits.
        Assert.Empty(Ok(await shop.Send(new GlobalSearchQuery("a"))));
    }

    [Fact]
    public async Task Prompt_gives_a_saved_draft_invoice()
    {
        await using var shop = await OpenAsync();
        // A prompt that is only whitespace is refused.
        Assert.StartsWith("Type what was sold", (await shop.Send(new CreateInvoiceDraftFromPromptCommand(" "))).Error);

        // The sentence gives the quantities, product names and customer for the draft.
        var made = Ok(await shop.Send(new CreateInvoiceDraftFromPromptCommand("2 green tea box and 3 sugar bag for Ali Traders")));
        var draft = await shop.Db(db => db.SalesInvoices.Include(i => i.Lines).SingleAsync(i => i.InvoiceNumber == made.InvoiceNumber));
        Assert.Equal((Lornelor.Domain.Enums.DocumentStatus.Draft, shop.Customer), (draft.Status, draft.CustomerId));
        Assert.Equal([(shop.Tea, 2m), (shop.Sugar, 3m)], draft.Lines.OrderBy(l => l.LineNumber).Select(l => (l.ProductId, l.Quantity)));
        // Tea stays at 50 because a draft moves no stock.
        Assert.Equal(50m, await shop.StockAsync(shop.Tea));
    }

    /// <summary>Just enough of an SMTP server on 127.0.0.1 to take one message.</summary>
    private sealed class SmtpCatcher : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, which Port reads back.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Completes with the transcript once the client sends QUIT or closes the connection.
        /// </summary>
        private readonly Task<string> _message;

        public SmtpCatcher()
        {
            _listener.Start();
            // The accept loop runs in the background so the constructor returns and the test can
            // send mail.
            _message = Task.Run(async () =>
            {
                using var client = await _listener.AcceptTcpClientAsync();
                using var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII);
                // AutoFlush pushes each reply out at once, and NewLine gives the CRLF line ends
                // SMTP expects.
                await using var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                var seen = new StringBuilder();
                // The 220 greeting goes first, since a client waits for it before sending
                // commands.
                await writer.WriteLineAsync("220 catcher");
                // Every command line is recorded; QUIT gets 221 and ends the loop, and anything
                // other than DATA or QUIT gets a plain 250.
                while (await reader.ReadLineAsync() is { } line)
                {
                    seen.AppendLine(line);
                    // After DATA the body lines are read and kept until a lone "." ends the
                    // message, then 250 accepts it.
                    if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                    {
                        await writer.WriteLineAsync("354 go on");
                        while (await reader.ReadLineAsync() is { } data && data != ".") seen.AppendLine(data);
                        await writer.WriteLineAsync("250 kept");
                    }
                    else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase)) { await writer.WriteLineAsync("221 bye"); break; }
                    else await writer.WriteLineAsync("250 ok");
                }
                return seen.ToString();
            });
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Waits at most 20 seconds, so mail that never arrives fails the test with a timeout
        /// instead of hanging it.
        /// </summary>
        public Task<string> MessageAsync() => _message.WaitAsync(TimeSpan.FromSeconds(20));

        /// <summary>
        /// Stopping the listener frees the port.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }
}
