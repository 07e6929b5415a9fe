namespace Lornelor.Application.Common.Licensing;

/// <summary>
/// An account's allowance, as read from the license server.
///
/// The count is the server's to give, so a customer can't raise theirs by minting memory.
/// What the client computes about itself still can't be trusted; what the server computed can.
/// </summary>
public sealed record LicenseAccount(string Key, int Shops, int Users, string? Notice = null)
{
    /// <summary>The answer when the server doesn't recognise the key.</summary>
    public const string NotIssued = "This license key isn't one LORNELOR issued. Check it, or contact LORNELOR support.";
}
