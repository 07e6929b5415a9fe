namespace Lornelor.Application.Common.Licensing;

/// <summary>
/// Machine admission for a license.
/// </summary>
public interface ILicenseAllowlistService
{
    /// <summary>Ensures this installation is allowed to use the license.</summary>
    Task<Result> EnsureInstallationAllowedAsync(CancellationToken cancellationToken = default);
}
