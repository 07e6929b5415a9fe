using System.Net;
using System.Net.Mail;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Application.Features.Verification;

namespace Lornelor.Infrastructure.Services;

/// <summary>The business's own SMTP server, from its Email.* settings. Failures come back as text.</summary>
public sealed class EmailSender(ISettingsService settings) : IEmailSender
{
    public Task<string?> SendAsync(string to, string subject, string body, CancellationToken ct) =>
        SendCoreAsync(to, subject, body, null, null, ct);

    public Task<string?> SendWithFileAsync(string to, string subject, string body, string fileName, byte[] file, CancellationToken ct) =>
        SendCoreAsync(to, subject, body, fileName, file, ct);

    async Task<string?> SendCoreAsync(string to, string subject, string body, string? fileName, byte[]? file, CancellationToken ct)
    {
        var host = await settings.GetAsync(EmailSettingKeys.Host, null, ct);
        if (string.IsNullOrWhiteSpace(host)) return "Email isn't set up yet. Enter the mail server in Email settings.";
        // A missing or non-numeric port falls back to 587.
        var port = int.TryParse(await settings.GetAsync(EmailSettingKeys.Port, null, ct), out var p) ? p : 587;
        // SSL is on only when the setting parses as true; a missing value leaves it off.
        var ssl = bool.TryParse(await settings.GetAsync(EmailSettingKeys.Ssl, null, ct), out var s) && s;
        var user = await settings.GetAsync(EmailSettingKeys.User, null, ct);
        var password = await settings.GetAsync(EmailSettingKeys.Password, null, ct);
        var from = await settings.GetAsync(EmailSettingKeys.From, null, ct);
        // Without a From address the login name is used as the sender.
        if (string.IsNullOrWhiteSpace(from)) from = user;
        if (string.IsNullOrWhiteSpace(from)) return "Enter the address emails are sent from in Email settings.";
        try
        {
            // A malformed address throws FormatException here, and it comes back as text below.
            using var message = new MailMessage(from, to, subject, body);
            if (file is not null) message.Attachments.Add(new Attachment(new MemoryStream(file), fileName));
            using var client = new SmtpClient(host, port) { EnableSsl = ssl };
            // Credentials are sent only when a user is set; the password may be null.
            if (!string.IsNullOrEmpty(user)) client.Credentials = new NetworkCredential(user, password);
            await client.SendMailAsync(message, ct);
            return null;
        }
        catch (Exception ex) when (ex is SmtpException or FormatException or InvalidOperationException or IOException or System.Net.Sockets.SocketException)
        {
            return ex.Message;
        }
    }
}
