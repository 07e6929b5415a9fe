// Stand-in for LORNELOR's own system mail server: every message is written, as it would have been
// sent, into an outbox folder (setting Mail:Outbox, default data/outbox) instead of going out.
using Lornelor.Application.Features.Account;
using Lornelor.Application.Features.Auth.Commands;
using Microsoft.Extensions.Configuration;

namespace Lornelor.Stubs;

public sealed class OutboxMailer(IConfiguration configuration) : ILornelorMailer
{
    public string Folder => Directory.CreateDirectory(configuration["Mail:Outbox"] ?? Path.Combine("data", "outbox")).FullName;

    public bool IsSetUp => true;

    public async Task<string?> SendAsync(string to, string subject, string body, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(to) || !to.Contains('@')) return $"'{to}' isn't an email address.";
        var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.eml";
        await File.WriteAllTextAsync(Path.Combine(Folder, name), $"To: {to}\nSubject: {subject}\n\n{body}\n", ct);
        return null;
    }
}

/// <summary>Stand-in for the download page link sent in invitations (setting Downloads:Url).</summary>
public sealed class ConfiguredDownloadLink(IConfiguration configuration) : ILornelorDownloadLink
{
    public string? Url => configuration["Downloads:Url"];
}
