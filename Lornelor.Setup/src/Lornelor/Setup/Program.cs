/*
 * Entry point for the setup program, which runs in one of two modes. With "--apply <request file>"
 * it reads an update request, hands it to InstallPackageApplier along with this executable's own
 * path, and exits. Otherwise it opens SetupForm, which fetches the manifest, downloads and checks
 * the package, installs it into the default directory through the same applier, then adds a Start
 * Menu shortcut and offers to launch the app. Errors in both modes end in a message box that shows
 * only fixed or whitelisted wording.
 */
namespace Lornelor.Setup;

using Application.Common.Interfaces;
using Application.Common.Updates;
using Update.Core;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Initialize runs ahead of both modes because each of them can show a window or a message
        // box.
        try
        {
            ApplicationConfiguration.Initialize();

            // Any arguments after the request path are ignored, and a lone --apply with no path
            // falls through to the normal installer window.
            if (args.Length >= 2 &&
                string.Equals(args[0], "--apply", StringComparison.OrdinalIgnoreCase))
            {
                Apply(args[1]);
                return;
            }

            System.Windows.Forms.Application.Run(new SetupForm());
        }
        catch (Exception)
        {
            // Only ever show friendly wording — never exception types or paths.
            try
            {
                MessageBox.Show(
                    "LORNELOR Business Setup could not start. Try downloading the installer again. " +
                    "If this continues, contact support.",
                    "LORNELOR Business Setup",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch
            {
                // nothing more we can do
            }
        }
    }

    private static void Apply(string requestPath)
    {
        try
        {
            UpdateLog.Write($"Setup --apply {requestPath}");

            // A null result from Parse becomes an exception, so it reaches the same logged failure
            // path as a file read error.
            var request = UpdateApplyRequest.Parse(File.ReadAllText(requestPath));
            if (request is null)
            {
                throw new InvalidOperationException("The update could not be read. Please try again.");
            }

            // The running setup executable's path is passed to the applier; the form's install
            // path passes the same value.
            var arg0 = Environment.ProcessPath!;

            // Blocks until the async apply finishes, because this mode has no message loop and
            // Main returns right after Apply.
            InstallPackageApplier.ApplyAsync(request, CancellationToken.None, arg0).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // The full exception goes only to the log; the user sees fixed wording.
            UpdateLog.Write($"Setup apply failed: {ex}");
            MessageBox.Show(
                "LORNELOR could not finish the update. Please try again. " +
                "If this continues, contact support.",
                "LORNELOR Business Update",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}

/// <summary>
/// Single-window installer whose one button drives the whole flow: it reads Install until a run
/// succeeds, then Launch.
/// </summary>
internal sealed class SetupForm : Form
{
    private readonly Label _title;
    private readonly Label _status;
    private readonly ProgressBar _progress;
    private readonly Button _actionButton;
    /// <summary>
    /// _installDir and _installedExe are filled in during an install and read when Launch is
    /// clicked; _installed switches the button between its two roles.
    /// </summary>
    private string? _installedExe;
    private string? _installDir;
    private bool _installed;
    private readonly CancellationTokenSource _cts = new();

    public SetupForm()
    {
        Text = LornelorInstallLayout.DisplayName + " Setup";
        // The setup executable carries the LORNELOR icon — use it on the form too.
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
        Width = 480;
        Height = 260;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        _title = new Label
        {
            Text = "Install " + LornelorInstallLayout.DisplayName,
            Font = new System.Drawing.Font("Segoe UI", 16, System.Drawing.FontStyle.Bold),
            AutoSize = true,
            Left = 24,
            Top = 20
        };

        _status = new Label
        {
            Text = "This installer downloads the latest LORNELOR Business and installs it for your Windows account.",
            AutoSize = false,
            Left = 24,
            Top = 60,
            Width = 420,
            Height = 56
        };

        _progress = new ProgressBar
        {
            Left = 24,
            Top = 128,
            Width = 420,
            Height = 22,
            Visible = false
        };

        _actionButton = new Button { Text = "Install", Left = 320, Top = 170, Width = 124, Height = 32 };
        // The async handler lets the UI thread keep pumping messages while the install awaits, so
        // the marquee and progress updates stay live.
        _actionButton.Click += async (_, _) => await OnActionAsync();

        Controls.Add(_title);
        Controls.Add(_status);
        Controls.Add(_progress);
        Controls.Add(_actionButton);

        // Closing is blocked only while a run is in progress (button disabled and not yet
        // installed); after success or failure the button is enabled again and the window can
        // close.
        FormClosing += (_, e) =>
        {
            if (!_actionButton.Enabled && !_installed)
            {
                e.Cancel = true;
            }
        };
    }

    private async Task OnActionAsync()
    {
        // A click after a successful install starts the installed program if its file exists, and
        // closes the window either way.
        if (_installed)
        {
            if (!string.IsNullOrWhiteSpace(_installedExe) && File.Exists(_installedExe))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _installedExe,
                    WorkingDirectory = _installDir,
                    UseShellExecute = true
                });
            }

            Close();
            return;
        }

        // Disabling the button stops a second run from starting and, through the FormClosing
        // handler, keeps the window open until this run ends.
        _actionButton.Enabled = false;
        _progress.Visible = true;
        _progress.Style = ProgressBarStyle.Marquee;
        _status.Text = "Looking for the latest LORNELOR Business…";

        try
        {
            using var client = new LornelorPublicFiles();

            var manifest = await client.DownloadManifestAsync(_cts.Token);
            // An empty PackageKey counts as unavailable. The message starts with "LORNELOR", so it
            // is shown as written.
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.PackageKey))
            {
                throw new InvalidOperationException(
                    "LORNELOR is not available to download right now. " +
                    "Please try again later or contact support.");
            }

            _status.Text = "Downloading LORNELOR Business " + manifest.Version + "…";
            // Switches from marquee to a filling bar now that percentages will arrive.
            _progress.Style = ProgressBarStyle.Blocks;
            _progress.Value = 0;

            Directory.CreateDirectory(LornelorInstallLayout.UpdatesDirectory);
            // The name comes from the manifest version: "2.4.1" gives "LORNELOR-2.4.1.zip".
            var zipPath = Path.Combine(LornelorInstallLayout.UpdatesDirectory, "LORNELOR-" + manifest.Version + ".zip");

            var progress = new Progress<Application.Common.Interfaces.ObjectDownloadProgress>(p =>
            {
                // Skips the update when the window has no handle, because BeginInvoke needs one.
                if (!IsHandleCreated)
                {
                    return;
                }

                BeginInvoke(new Action(() =>
                {
                    _progress.Value = p.Percent;
                    // A TotalBytes of null or 0 means the size is unknown, so the percentage is
                    // left out of the text.
                    _status.Text = p.TotalBytes is > 0
                        ? $"Downloading LORNELOR Business {manifest.Version}… {p.Percent}%"
                        : "Downloading LORNELOR Business " + manifest.Version + "…";
                }));
            });

            if (!await client.DownloadPackageAsync(manifest.PackageKey, zipPath, progress, _cts.Token))
            {
                throw new InvalidOperationException(
                    "LORNELOR could not be downloaded. Please try again later or contact support.");
            }

            // The downloaded zip is checked against the manifest's SHA-256 before any file is
            // installed.
            if (!PackageIntegrity.Matches(zipPath, manifest.PackageSha256))
            {
                throw new InvalidOperationException(
                    "The download was incomplete or damaged. Please try again.");
            }

            _status.Text = "Installing files…";
            _progress.Style = ProgressBarStyle.Marquee;

            _installDir = LornelorInstallLayout.DefaultInstallDirectory;

            // A first install sends WaitForProcessId 0 and an empty RestartExePath; the --apply
            // route takes these values from the request file instead.
            await InstallPackageApplier.ApplyAsync(new UpdateApplyRequest
            {
                WaitForProcessId = 0,
                PackageZipPath = zipPath,
                InstallDirectory = _installDir,
                RestartExePath = string.Empty,
                Version = manifest.Version,
                PackageSha256 = manifest.PackageSha256
            }, _cts.Token, Environment.ProcessPath);

            // The launch target is this fixed file name at the install directory root, and both
            // the shortcut and Launch use it.
            _installedExe = Path.Combine(_installDir, "LORNELOR.exe");
            DesktopShortcut.CreateStartMenuShortcut(_installedExe);
            LornelorInstallLayout.RenameOldStartMenuShortcut();

            // Set only after every step above has succeeded, so any failure leaves the form in
            // Install mode for a retry.
            _installed = true;
            _status.Text = "LORNELOR Business " + manifest.Version + " is installed.";
            _progress.Visible = false;
            _actionButton.Text = "Launch";
            _actionButton.Enabled = true;
        }
        catch (Exception ex)
        {
            // Re-enabling the button lets the user retry or close the window.
            _progress.Visible = false;
            _actionButton.Enabled = true;
            var message = UserFacingError(ex);
            _status.Text = message;
            MessageBox.Show(message, "LORNELOR Business Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static string UserFacingError(Exception ex)
    {
        // Signature and release-line failures get their own message, whatever their exception text
        // says.
        if (ex is NotSignedException or WrongReleaseLineException)
        {
            return "This LORNELOR download isn't from LORNELOR, so it wasn't installed. Please contact support.";
        }

        var message = (ex.Message ?? string.Empty).Trim();
        // These are ordinal, case-sensitive prefix checks on the trimmed message. Messages written
        // for users pass through unchanged; for example, "The download was incomplete or damaged.
        // Please try again." matches "The download". Any other text, such as one that contains a
        // file path, is replaced by the generic message below.
        if (message.StartsWith("LORNELOR", StringComparison.Ordinal) ||
            message.StartsWith("The download", StringComparison.Ordinal) ||
            message.StartsWith("The downloaded", StringComparison.Ordinal) ||
            message.StartsWith("The update", StringComparison.Ordinal))
        {
            return message;
        }

        return "LORNELOR could not finish installing. Check your internet connection and try again. " +
               "If this continues, contact support.";
    }
}
