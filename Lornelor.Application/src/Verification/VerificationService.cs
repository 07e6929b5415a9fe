using System.Net.Mail;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Fbr;
using MediatR;

namespace Lornelor.Application.Features.Verification;

/// <summary>
/// Each key is the word Email plus a dot and the field name.
/// </summary>
public static class EmailSettingKeys
{
  public const string Host = "Email.Host";
  public const string Port = "Email.Port";
  public const string Ssl = "Email.Ssl";
  public const string User = "Email.User";
  public const string Password = "Email.Password";
  public const string From = "Email.From";
}

public interface IEmailSender
{
  /// <summary>
  /// Both send methods return text rather than a success flag: null when the mail went out,
  /// otherwise the reason it did not.
  /// </summary>
  Task<string?> SendAsync(string to, string subject, string body, CancellationToken ct);

  /// <summary>
  /// The whole file is passed as one byte array, together with its name.
  /// </summary>
  Task<string?> SendWithFileAsync(string to, string subject, string body, string fileName, byte[] file, CancellationToken ct);
}
