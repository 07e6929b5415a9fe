using System;

namespace Lornelor.Application.Features.Fbr;

/// <summary>
/// Who the app is willing to talk to when it holds the FBR bearer token: FBR's own
/// API host, and nothing else.
/// <para>
/// Without this check, anyone able to change the saved address could point the app at
/// a server they control and have it hand over the FBR token.
/// </para>
/// <list type="bullet">
///   <item>HTTPS only — the token must never travel in clear text;</item>
///   <item>the registered <c>fbr.gov.pk</c> domain or one of its subdomains;</item>
///   <item>no userinfo, and the scheme's own default port only.</item>
/// </list>
/// </summary>
public static class FbrAddress
{
    /// <summary>What an administrator sees when an address is refused.</summary>
    public const string NotAllowedMessage =
        "Enter FBR's own API address (https://…fbr.gov.pk/…), as given in FBR's Digital Invoicing guide.";

    /// <summary>
    /// The text is trimmed and parsed as an absolute URI. Null, blank or relative text returns
    /// false instead of throwing.
    /// </summary>
    public static bool IsAllowed(string? url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) && IsAllowed(uri);

    /// <summary>
    /// The host must equal fbr.gov.pk or end in ".fbr.gov.pk". So "gw.fbr.gov.pk" passes and
    /// "xfbr.gov.pk" fails. An explicit ":443" still counts as the default port.
    /// </summary>
    public static bool IsAllowed(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps
        && uri.IsDefaultPort
        && string.IsNullOrEmpty(uri.UserInfo)
        && (uri.Host.Equals("fbr.gov.pk", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".fbr.gov.pk", StringComparison.OrdinalIgnoreCase));
}
