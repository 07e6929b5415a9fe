/*
 * Auth gateway settings: an on/off switch, a base URL, and a timeout that defaults to 30 seconds.
 */
namespace Lornelor.Application.Common.Options;

public sealed class AuthGatewayOptions
{
    public const string SectionName = "AuthGateway";

    public bool Enabled { get; set; }

    public string BaseUrl { get; set; } = string.Empty;

    public int TimeoutSeconds { get; set; } = 30;
}
