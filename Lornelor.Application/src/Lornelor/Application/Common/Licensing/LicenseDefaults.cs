namespace Lornelor.Application.Common.Licensing;

/// <summary>Licensing defaults.</summary>
public static class LicenseDefaults
{
    /// <summary>Preference key of the license key.</summary>
    public const string LicenseKeyPreferenceKey = "license_key_v2";

    /// <summary>Preference key of the hardware fingerprint.</summary>
    public const string FingerprintPreferenceKey = "license_fingerprint_v2";

    /// <summary>Object key of the license allowlist.</summary>
    public const string AllowlistObjectKey = "license-allowlist.json";

    /// <summary>Verify path of the licensing service.</summary>
    public const string WorkerVerifyPath = "/v1/verify";
}
