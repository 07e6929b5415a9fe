namespace Lornelor.Application.Common.Licensing;

/// <summary>
/// Checks license keys.
/// </summary>
public interface ILicenseAccounts
{
    /// <summary>Validates the license key.</summary>
    Task<Result<LicenseAccount>> CheckAsync(string licenseKey, CancellationToken cancellationToken);
}
