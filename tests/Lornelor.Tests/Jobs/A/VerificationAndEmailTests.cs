/*
 * Runs two end-to-end scenarios against a TestHost. In the first, a sales invoice is sent to a
 * colleague for verification, reminded, cancelled and answered, with each user signed in for their
 * part. In the second, SMTP settings are validated and then proven by a test email caught on a
 * local socket. Each test builds its own host and signs up first. The verification test must
 * switch the company option on before any send can succeed. The email test starts
 * CatchOneMailAsync on a listener before the host sends, then checks the captured client lines for
 * the expected recipient and subject.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lornelor.Application.Features.Auth.Commands;
using Lornelor.Application.Features.Company;
using Lornelor.Application.Features.Sales;
using Lornelor.Application.Features.Verification;
using Lornelor.Domain.Entities;
using Lornelor.Domain.Enums;
using Xunit;

namespace Lornelor.Tests.Jobs.A;

public class VerificationAndEmailTests
{
    [Fact]
    public async Task Document_is_sent_to_a_colleague_buzzed_answered_and_cancelled()
    {
        await using var host = new TestHost();
        await host.SignUpAsync();
        var sara = (await host.SendAsync(new CreateUserCommand(null, "Sara Khan", "sara@example.com", "Start#2024", UserRole.Manager))).Value;
        var first = (await host.SendAsync(new CreateSalesInvoiceCommand(null, "Walk-in Customer", 1500m, "Repair work"))).Value;
        var second = (await host.SendAsync(new CreateSalesInvoiceCommand(null, "Bilal Stores", 900m, "Fittings"))).Value;
        // Every send goes to sara with the same note, so only the invoice differs and a repeated
        // Send(first) is an exact duplicate of an earlier request.
        SendForVerificationCommand Send(SalesInvoiceDto i) =>
            new("Sales invoice", "/sales/invoices", i.Id, i.InvoiceNumber, i.TotalAmount, sara, "Please check the rate");

        // A new business starts with verification off, so the very first send is refused.
        Assert.StartsWith("Sending for verification is switched off", (await host.SendAsync(Send(first))).Error);
        var options = (await host.SendAsync(new GetCompanyOptionsQuery())).Value;
        // The options are read back whole and saved with only Verification.Enabled changed, so
        // every other option keeps its value.
        await host.SendAsync(new SaveCompanyOptionsCommand(options with { Verification = options.Verification with { Enabled = true } }));

        Assert.Contains((await host.SendAsync(new GetColleaguesQuery())).Value, c => c.Id == sara && c.FullName == "Sara Khan");
        var sent = await host.SendAsync(Send(first));
        Assert.True(sent.IsSuccess, sent.Error);
        // Sending the same invoice to the same person while it is still pending is refused.
        Assert.StartsWith("It is already waiting with that user", (await host.SendAsync(Send(first))).Error);
        Assert.True((await host.SendAsync(new BuzzVerificationCommand(sent.Value))).IsSuccess);
        var taken = (await host.SendAsync(Send(second))).Value;
        Assert.True((await host.SendAsync(new CancelVerificationCommand(taken))).IsSuccess);
        // ToMe: false lists what the signed-in sender has sent; the buzz counts as one reminder,
        // and the cancelled request is no longer Pending.
        var mine = (await host.SendAsync(new GetVerificationsQuery(ToMe: false))).Value;
        Assert.Equal(1, mine.Single(v => v.Id == sent.Value).Reminders);
        Assert.NotEqual(VerificationStatus.Pending, mine.Single(v => v.Id == taken).Status);

        // From here requests run as Sara, so ToMe: true lists what waits for her; only the first
        // invoice is still pending because the second was cancelled.
        await host.SignInAsync("sara@example.com", "Start#2024");
        var waiting = Assert.Single((await host.SendAsync(new GetVerificationsQuery(ToMe: true, PendingOnly: true))).Value);
        Assert.Equal((first.InvoiceNumber, "Please check the rate"), (waiting.DocumentNumber, waiting.Note));
        // Sending a document back for changes needs a note, and a single space counts as no note.
        Assert.Equal("Say what needs to change.", (await host.SendAsync(new RespondToVerificationCommand(waiting.Id, false, " "))).Error);
        Assert.True((await host.SendAsync(new RespondToVerificationCommand(waiting.Id, false, "Rate is wrong"))).IsSuccess);
        Assert.Equal("Needs changes", (await host.SendAsync(new GetVerificationsQuery(ToMe: true))).Value.Single(v => v.Id == waiting.Id).StatusText);
        // Once answered, a request takes no further answer, so approving it now fails.
        Assert.Equal("It has already been answered.", (await host.SendAsync(new RespondToVerificationCommand(waiting.Id, true, null))).Error);
        Assert.Empty((await host.SendAsync(new GetVerificationsQuery(ToMe: true, PendingOnly: true))).Value);
    }

    [Fact]
    public async Task Email_settings_are_saved_and_the_test_email_reaches_the_mail_server()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint and passed
        // into the saved settings.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // This task is not awaited here: the listener has already started, so the host's
        // connection is accepted in the background and the task ends only after QUIT or a
        // disconnect.
        var received = CatchOneMailAsync(listener);

        await using var host = new TestHost();
        await host.SignUpAsync();
        // Port 0 and a from address without an @ are each refused before the valid settings are
        // saved.
        Assert.Equal("The port should be a number like 587 or 465.",
            (await host.SendAsync(new SaveEmailSettingsCommand("127.0.0.1", 0, false, "", "", "shop@example.com"))).Error);
        Assert.Equal("The 'from' address doesn't look right.",
            (await host.SendAsync(new SaveEmailSettingsCommand("127.0.0.1", port, false, "", "", "shop"))).Error);
        Assert.True((await host.SendAsync(new SaveEmailSettingsCommand("127.0.0.1", port, false, "", "", "shop@example.com"))).IsSuccess);

        var test = await host.SendAsync(new SendTestEmailCommand("accountant@example.com"));
        Assert.True(test.IsSuccess, test.Error);
        // The 20-second limit makes a stalled SMTP exchange fail the test instead of hanging it.
        var mail = await received.WaitAsync(TimeSpan.FromSeconds(20));
        // The log holds only the client's lines, so these match the RCPT command and a line from
        // the message data.
        Assert.Contains("RCPT TO:<accountant@example.com>", mail);
        Assert.Contains("LORNELOR Business test email", mail);
    }

    /// <summary>A minimal SMTP server on loopback that takes one message and returns the dialogue.</summary>
    internal static async Task<string> CatchOneMailAsync(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII);
        // SMTP lines end in CRLF, and AutoFlush sends each reply at once, so the client is not
        // left waiting on a buffered response.
        await using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        var log = new StringBuilder();
        // The server speaks first, and the client waits for this 220 greeting before it sends any
        // command.
        await writer.WriteLineAsync("220 localhost ready");
        while (await reader.ReadLineAsync() is { } line)
        {
            log.AppendLine(line);
            // The command word is upper-cased before comparing, so lower-case verbs are handled
            // the same way.
            var verb = line.Split(' ')[0].ToUpperInvariant();
            if (verb == "DATA")
            {
                await writer.WriteLineAsync("354 go on");
                while (await reader.ReadLineAsync() is { } data && data != ".") log.AppendLine(data);
                await writer.WriteLineAsync("250 queued");
            }
            else if (verb == "QUIT") { await writer.WriteLineAsync("221 bye"); break; }
            else await writer.WriteLineAsync("250 OK");
        }
        // Reached after QUIT, or when the client closes the stream and ReadLineAsync returns null.
        return log.ToString();
    }
}
