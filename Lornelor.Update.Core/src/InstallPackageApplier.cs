using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace Lornelor.Update.Core;

/// <summary>
/// Puts a downloaded package in place: waits for the old LORNELOR to exit, checks the zip's
/// hash, unzips it over the install folder and starts the new exe when asked to.
/// </summary>
/// <remarks>
/// Every await is ConfigureAwait(false) and the unzip runs on the thread pool, so a caller
/// without a message loop may block on the task, and the setup window stays responsive.
/// </remarks>
public static class InstallPackageApplier
{
    /// <summary>How long the old process gets to exit before the update gives up.</summary>
    private static readonly TimeSpan ExitWait = TimeSpan.FromMinutes(2);

    /// <param name="request">What to install, where, and what to start afterwards.</param>
    /// <param name="ct">Stops the wait and the unzip between files.</param>
    /// <param name="updaterExePath">The running updater. A running exe cannot be overwritten, so a
    /// package file that would land on it is left out.</param>
    public static async Task ApplyAsync(UpdateApplyRequest request, CancellationToken ct = default, string? updaterExePath = null)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(request.InstallDirectory) || string.IsNullOrWhiteSpace(request.PackageZipPath))
            throw new InvalidOperationException("The update could not be read. Please try again.");

        UpdateLog.Write($"Applying {request.Version} from {request.PackageZipPath} into {request.InstallDirectory}");

        await WaitForExitAsync(request.WaitForProcessId, ct).ConfigureAwait(false);
        await Task.Run(() => Install(request, updaterExePath, ct), ct).ConfigureAwait(false);

        UpdateLog.Write($"Installed {request.Version} into {request.InstallDirectory}");

        if (!string.IsNullOrWhiteSpace(request.RestartExePath))
            Restart(request);
    }

    private static async Task WaitForExitAsync(int processId, CancellationToken ct)
    {
        if (processId <= 0) return;

        Process process;
        try { process = Process.GetProcessById(processId); }
        catch (ArgumentException) { return; } // already gone

        using (process)
        {
            var deadline = DateTime.UtcNow + ExitWait;
            while (!process.HasExited)
            {
                if (DateTime.UtcNow >= deadline)
                    throw new InvalidOperationException(
                        "LORNELOR is still running, so the update could not be installed. Close LORNELOR and try again.");
                await Task.Delay(250, ct).ConfigureAwait(false);
            }
        }

        UpdateLog.Write($"Process {processId} has exited");
    }

    private static void Install(UpdateApplyRequest request, string? updaterExePath, CancellationToken ct)
    {
        if (!File.Exists(request.PackageZipPath))
            throw new InvalidOperationException("The update could not be found. Please try again.");

        // Checked before the first file is written, so a damaged download changes nothing.
        if (!PackageIntegrity.Matches(request.PackageZipPath, request.PackageSha256))
            throw new InvalidOperationException("The downloaded update is damaged, so it was not installed. Please try again.");

        var root = Path.GetFullPath(request.InstallDirectory);
        var self = string.IsNullOrWhiteSpace(updaterExePath) ? null : Path.GetFullPath(updaterExePath);
        Directory.CreateDirectory(root);

        using var zip = ZipFile.OpenRead(request.PackageZipPath);
        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();

            // Zips made on Windows may use backslashes.
            var name = entry.FullName.Replace('\\', '/');
            var target = Path.GetFullPath(Path.Combine(root, name));

            if (name.EndsWith("/", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(target);
                continue;
            }

            if (self is not null && string.Equals(target, self, StringComparison.OrdinalIgnoreCase))
            {
                UpdateLog.Write($"Left out {name}: it is the running updater");
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    private static void Restart(UpdateApplyRequest request)
    {
        if (!File.Exists(request.RestartExePath))
        {
            UpdateLog.Write($"Not restarted: {request.RestartExePath} is missing");
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = request.RestartExePath,
            WorkingDirectory = request.InstallDirectory,
            UseShellExecute = true
        })?.Dispose();
        UpdateLog.Write($"Started {request.RestartExePath}");
    }
}
