using System;
using System.IO;

namespace Lornelor.Update.Core;

/// <summary>
/// Where LORNELOR Business lives on a machine. The install is per user: nothing needs
/// administrator rights, and each Windows account has its own copy and data.
/// </summary>
public static class LornelorInstallLayout
{
    /// <summary>The product name shown in the setup window and on the Start-menu shortcut.</summary>
    public const string DisplayName = "LORNELOR Business";

    /// <summary>The Start-menu shortcut name earlier installers used.</summary>
    private const string OldShortcutName = "LORNELOR";

    private static string LocalAppData =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary><c>%LOCALAPPDATA%\Programs\LORNELOR Business</c>.</summary>
    public static string DefaultInstallDirectory => Path.Combine(LocalAppData, "Programs", DisplayName);

    /// <summary><c>%LOCALAPPDATA%\LORNELOR</c>: saved settings, rate cards and logs.</summary>
    public static string LocalDataDirectory => Path.Combine(LocalAppData, "LORNELOR");

    /// <summary>Downloaded packages wait here until they are applied.</summary>
    public static string UpdatesDirectory => Path.Combine(LocalDataDirectory, "updates");

    /// <summary>
    /// The old "LORNELOR" shortcut becomes "LORNELOR Business", so the Start menu lists the app
    /// once. When the new shortcut already exists the old one is removed instead. Best effort:
    /// a failure leaves both in place and is only logged.
    /// </summary>
    public static void RenameOldStartMenuShortcut()
    {
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        if (string.IsNullOrEmpty(programs)) return;

        var oldLink = Path.Combine(programs, OldShortcutName + ".lnk");
        var newLink = Path.Combine(programs, DisplayName + ".lnk");
        try
        {
            if (!File.Exists(oldLink)) return;
            if (File.Exists(newLink))
                File.Delete(oldLink);
            else
                File.Move(oldLink, newLink);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            UpdateLog.Write($"Old Start-menu shortcut not renamed: {ex.Message}");
        }
    }
}
