using Lornelor.Application.Common;
using Lornelor.Application.Common.Licensing;
using Microsoft.Extensions.Configuration;

namespace Lornelor.Infrastructure.Services;

/// <summary>The licence key and machine this installation works with (settings License:Key and
/// License:Fingerprint; the fingerprint falls back to the machine's name).</summary>
public sealed class AppLicenseSettings(IConfiguration configuration) : IAppLicenseSettings
{
    public string? LicenseKey => configuration["License:Key"];
    public string? HardwareFingerprint => configuration["License:Fingerprint"] ?? Environment.MachineName;
}

/// <summary>Where the list of issued keys comes from: the licence server (its stand-in holds no keys).</summary>
public interface ILicenseAllowlistSource
{
    Task<string?> DownloadAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Self-hosted installs that know their tenant must be on the allowlist: an installation that holds a
/// licence key is let in only when the licence server's allowlist has that key, for this machine
/// where the row is bound to one. An installation with no key has no tenant to check.
/// </summary>
public sealed class LicenseAllowlistService(IAppLicenseSettings settings, ILicenseAllowlistSource source) : ILicenseAllowlistService
{
    public const string NotAllowedMessage = "This installation's LORNELOR license key isn't on LORNELOR's list of issued keys.";
    public const string OtherMachineMessage = "This LORNELOR license key belongs to another computer.";

    public async Task<Result> EnsureInstallationAllowedAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(settings.LicenseKey)) return Result.Success();
        var entries = LicenseAllowlistParser.Parse(await source.DownloadAsync(cancellationToken));
        var entry = LicenseAllowlistParser.Find(entries, settings.LicenseKey);
        if (entry is null) return Result.Failure(NotAllowedMessage);
        if (entry.Fingerprint is { } bound && !string.Equals(bound, settings.HardwareFingerprint, StringComparison.OrdinalIgnoreCase))
            return Result.Failure(OtherMachineMessage);
        return Result.Success();
    }
}
