using Lornelor.Application.Common.Interfaces;

namespace Lornelor.Application.Common.Updates;

/// <summary>Checks for and applies application updates.</summary>
public interface IAppUpdateService
{
    /// <summary>Whether updating is supported on this platform.</summary>
    bool IsSupported { get; }

    /// <summary>
    /// Pass the returned decision to ApplyRequiredUpdateAsync, and check IsSupported first.
    /// </summary>
    Task<AppUpdateDecision> CheckAsync(CancellationToken cancellationToken = default);

    /// <summary>Downloads and applies a required update.</summary>
    Task ApplyRequiredUpdateAsync(AppUpdateDecision decision,
        IProgress<ObjectDownloadProgress>? progress = null, CancellationToken cancellationToken = default);
}
