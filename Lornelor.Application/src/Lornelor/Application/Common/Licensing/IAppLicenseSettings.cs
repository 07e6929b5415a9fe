namespace Lornelor.Application.Common.Licensing;

/// <summary>
/// The license key and hardware fingerprint the host works with.
/// </summary>
public interface IAppLicenseSettings
{
    /// <summary>
    /// Both values are nullable; check them before passing them to licensing calls.
    /// </summary>
    string? LicenseKey { get; }
    string? HardwareFingerprint { get; }
}
