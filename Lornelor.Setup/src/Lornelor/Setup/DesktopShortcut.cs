/*
 * Adds a Start Menu shortcut to the installed program by running a hidden PowerShell command that
 * builds the link through the WScript.Shell COM object. The paths and the display name go into
 * single-quoted PowerShell strings, so each one passes through Escape first. Any failure is
 * swallowed, so a missing shortcut never stops setup.
 */
namespace Lornelor.Setup;

using System.Diagnostics;
using Update.Core;

internal static class DesktopShortcut
{
    public static void CreateStartMenuShortcut(string exePath)
    {
        var lnk = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            LornelorInstallLayout.DisplayName + ".lnk");

        try
        {
            var ps = new ProcessStartInfo
            {
                FileName = "powershell",
                Arguments = "-NoProfile -Command \"$ws = New-Object -ComObject WScript.Shell; $s = $ws.CreateShortcut('" +
                            Escape(lnk) + "'); $s.TargetPath = '" + Escape(exePath) + "'; $s.WorkingDirectory = '" +
                            Escape(Path.GetDirectoryName(exePath) ?? string.Empty) + "'; $s.Description = '" +
                            Escape(LornelorInstallLayout.DisplayName) + "'; $s.Save()\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Waits at most eight seconds; if PowerShell is still running after that, setup moves
            // on without it.
            Process.Start(ps)?.WaitForExit(8000);
        }
        catch
        {
            // best effort — installer still works without the shortcut
        }
    }

    /// <summary>
    /// Doubles each single quote, which is the escape inside a PowerShell single-quoted string: a'b
    /// becomes a''b.
    /// </summary>
    private static string Escape(string value) => value.Replace("'", "''");
}
